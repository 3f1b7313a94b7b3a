// Stand-in for DbShell's TypeTool: common (database independent) type of a CDL storage type.
using System;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonTypeSystem;

namespace DbShell.Driver.Common.Utility
{
	public static class TypeTool
	{
		/// <summary>Common type for values of the storage; strings for Null/Unknown.</summary>
		public static DbTypeBase GetCommonType(TypeStorage storage)
		{
			switch (storage)
			{
				case TypeStorage.Boolean:
					return new DbTypeLogical();
				case TypeStorage.Byte:
				case TypeStorage.Int16:
				case TypeStorage.Int32:
				case TypeStorage.Int64:
				case TypeStorage.SByte:
				case TypeStorage.UInt16:
				case TypeStorage.UInt32:
				case TypeStorage.UInt64:
					return new DbTypeInt();
				case TypeStorage.Float:
				case TypeStorage.Double:
					return new DbTypeFloat();
				case TypeStorage.Decimal:
					return new DbTypeNumeric();
				case TypeStorage.Datetime:
				case TypeStorage.DateTimeEx:
					return new DbTypeDatetime();
				case TypeStorage.Guid:
					return new DbTypeGuid();
				case TypeStorage.ByteArray:
					return new DbTypeBinary();
				case TypeStorage.Blob:
					return new DbTypeBinary { IsLong = true };
			}
			return new DbTypeString();
		}

		/// <summary>True for the integer, floating point and decimal types.</summary>
		public static bool IsNumberType(this Type type)
		{
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.Byte:
				case TypeCode.SByte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					return true;
			}
			return false;
		}
	}
}
