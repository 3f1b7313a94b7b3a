// Stand-in for DbShell's TypeStorage: the kind of a value held by a CDL record or value holder.
using System;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public enum TypeStorage
	{
		Null,
		Boolean,
		Byte,
		Int16,
		Int32,
		Int64,
		SByte,
		UInt16,
		UInt32,
		UInt64,
		Float,
		Double,
		Decimal,
		Datetime,
		DateTimeEx,
		Guid,
		String,
		ByteArray,
		Blob,
		AsyncCursor,
		Unknown,
	}

	public static class TypeStorageExtension
	{
		public static bool IsNumber(this TypeStorage storage)
		{
			return storage >= TypeStorage.Byte && storage <= TypeStorage.Decimal;
		}

		/// <summary>Storage of a boxed value (null and DBNull give Null).</summary>
		internal static TypeStorage FromValue(object value)
		{
			if (value == null || value is DBNull) return TypeStorage.Null;
			switch (value)
			{
				case bool _: return TypeStorage.Boolean;
				case byte _: return TypeStorage.Byte;
				case short _: return TypeStorage.Int16;
				case int _: return TypeStorage.Int32;
				case long _: return TypeStorage.Int64;
				case sbyte _: return TypeStorage.SByte;
				case ushort _: return TypeStorage.UInt16;
				case uint _: return TypeStorage.UInt32;
				case ulong _: return TypeStorage.UInt64;
				case float _: return TypeStorage.Float;
				case double _: return TypeStorage.Double;
				case decimal _: return TypeStorage.Decimal;
				case DateTime _: return TypeStorage.Datetime;
				case DateTimeOffset _: return TypeStorage.Datetime;
				case DateTimeEx _: return TypeStorage.DateTimeEx;
				case Guid _: return TypeStorage.Guid;
				case string _: return TypeStorage.String;
				case char _: return TypeStorage.String;
				case byte[] _: return TypeStorage.ByteArray;
			}
			return TypeStorage.Unknown;
		}

		/// <summary>Storage that a column of this type holds by default.</summary>
		internal static TypeStorage FromColumn(ColumnInfo col)
		{
			if (col == null) return TypeStorage.Unknown;
			string dt = (col.DataType ?? "").Trim().ToLowerInvariant();
			int p = dt.IndexOf('(');
			if (p >= 0) dt = dt.Substring(0, p).Trim();
			switch (col.CommonType)
			{
				case DbTypeLogical _: return TypeStorage.Boolean;
				case DbTypeInt _:
					if (dt == "tinyint") return TypeStorage.Byte;
					if (dt == "smallint") return TypeStorage.Int16;
					if (dt == "bigint" || dt == "integer" || dt == "int8") return TypeStorage.Int64;
					return TypeStorage.Int32;
				case DbTypeNumeric _: return TypeStorage.Decimal;
				case DbTypeFloat _: return dt == "real" ? TypeStorage.Float : TypeStorage.Double;
				case DbTypeDatetime _: return TypeStorage.Datetime;
				case DbTypeGuid _: return TypeStorage.Guid;
				case DbTypeBinary b: return b.IsLong || col.Length == -1 ? TypeStorage.Blob : TypeStorage.ByteArray;
				case DbTypeString _: return TypeStorage.String;
			}
			return dt == "xml" ? TypeStorage.String : TypeStorage.Unknown;
		}

		internal static Type ToType(TypeStorage storage)
		{
			switch (storage)
			{
				case TypeStorage.Boolean: return typeof(bool);
				case TypeStorage.Byte: return typeof(byte);
				case TypeStorage.Int16: return typeof(short);
				case TypeStorage.Int32: return typeof(int);
				case TypeStorage.Int64: return typeof(long);
				case TypeStorage.SByte: return typeof(sbyte);
				case TypeStorage.UInt16: return typeof(ushort);
				case TypeStorage.UInt32: return typeof(uint);
				case TypeStorage.UInt64: return typeof(ulong);
				case TypeStorage.Float: return typeof(float);
				case TypeStorage.Double: return typeof(double);
				case TypeStorage.Decimal: return typeof(decimal);
				case TypeStorage.Datetime: return typeof(DateTime);
				case TypeStorage.DateTimeEx: return typeof(DateTimeEx);
				case TypeStorage.Guid: return typeof(Guid);
				case TypeStorage.String: return typeof(string);
				case TypeStorage.ByteArray:
				case TypeStorage.Blob: return typeof(byte[]);
			}
			return typeof(object);
		}
	}
}
