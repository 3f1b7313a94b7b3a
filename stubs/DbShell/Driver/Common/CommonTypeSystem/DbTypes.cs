// Stand-in for DbShell's common type system: database-neutral column types and the mapping from SQL type names.
using System;

namespace DbShell.Driver.Common.CommonTypeSystem
{
	public abstract class DbTypeBase
	{
		/// <summary>Short code used in the XML form of a structure.</summary>
		public abstract string Code { get; }

		/// <summary>Values of this type can be compared with = (so they can serve as a row key).</summary>
		public virtual bool Comparable => true;

		public static bool IsComparable(DbTypeBase type)
		{
			return type != null && type.Comparable;
		}

		public override string ToString()
		{
			return Code;
		}

		public static DbTypeBase FromCode(string code)
		{
			switch (code)
			{
				case "string": return new DbTypeString();
				case "text": return new DbTypeString { IsLong = true };
				case "int": return new DbTypeInt();
				case "numeric": return new DbTypeNumeric();
				case "float": return new DbTypeFloat();
				case "datetime": return new DbTypeDatetime();
				case "logical": return new DbTypeLogical();
				case "guid": return new DbTypeGuid();
				case "binary": return new DbTypeBinary();
				case "blob": return new DbTypeBinary { IsLong = true };
				default: return new DbTypeGeneric { Code2 = code };
			}
		}

		/// <summary>Maps a SQL Server / SQLite type name (with or without length, e.g. "nvarchar(50)") to its common type.</summary>
		public static DbTypeBase FromSqlType(string sqlType)
		{
			string t = (sqlType ?? "").Trim().ToLowerInvariant();
			int p = t.IndexOf('(');
			if (p >= 0) t = t.Substring(0, p).Trim();
			switch (t)
			{
				case "char": case "varchar": case "nchar": case "nvarchar": case "sysname": case "character": case "varying character": case "nvarying character": case "native character": case "clob":
					return new DbTypeString();
				case "text": case "ntext":
					return new DbTypeString { IsLong = true };
				case "int": case "integer": case "bigint": case "smallint": case "tinyint": case "mediumint": case "int2": case "int8":
					return new DbTypeInt();
				case "decimal": case "numeric": case "money": case "smallmoney":
					return new DbTypeNumeric();
				case "float": case "real": case "double": case "double precision":
					return new DbTypeFloat();
				case "datetime": case "datetime2": case "smalldatetime": case "date": case "time": case "datetimeoffset": case "timestamp with time zone":
					return new DbTypeDatetime();
				case "bit": case "boolean": case "bool":
					return new DbTypeLogical();
				case "uniqueidentifier": case "guid":
					return new DbTypeGuid();
				case "binary": case "varbinary": case "timestamp": case "rowversion":
					return new DbTypeBinary();
				case "image": case "blob":
					return new DbTypeBinary { IsLong = true };
				default:
					if (t.Contains("int")) return new DbTypeInt();
					if (t.Contains("char") || t.Contains("clob") || t.Contains("text")) return new DbTypeString();
					return new DbTypeGeneric { Code2 = t };
			}
		}
	}

	public class DbTypeString : DbTypeBase
	{
		/// <summary>Legacy long text (text, ntext): not comparable.</summary>
		public bool IsLong;
		public override string Code => IsLong ? "text" : "string";
		public override bool Comparable => !IsLong;
	}

	public class DbTypeInt : DbTypeBase
	{
		public override string Code => "int";
	}

	public class DbTypeNumeric : DbTypeBase
	{
		public override string Code => "numeric";
	}

	public class DbTypeFloat : DbTypeBase
	{
		public override string Code => "float";
	}

	public class DbTypeDatetime : DbTypeBase
	{
		public override string Code => "datetime";
	}

	public class DbTypeLogical : DbTypeBase
	{
		public override string Code => "logical";
	}

	public class DbTypeGuid : DbTypeBase
	{
		public override string Code => "guid";
	}

	public class DbTypeBinary : DbTypeBase
	{
		/// <summary>Legacy long binary (image, blob): not comparable.</summary>
		public bool IsLong;
		public override string Code => IsLong ? "blob" : "binary";
		public override bool Comparable => !IsLong;
	}

	/// <summary>Any other type (xml, geography, sql_variant ...): not comparable.</summary>
	public class DbTypeGeneric : DbTypeBase
	{
		public string Code2;
		public override string Code => String.IsNullOrEmpty(Code2) ? "generic" : Code2;
		public override bool Comparable => false;
	}
}
