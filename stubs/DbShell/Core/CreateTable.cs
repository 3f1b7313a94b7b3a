// Stand-in for DbShell's CreateTable: a copy target that creates the table from the incoming rows' structure (through the dumper), then fills it.
using System;
using System.Data.Common;
using System.Linq;
using DbShell.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	public class CreateTable : ITabularDataTarget
	{
		/// <summary>Provider string; null = the context's default connection.</summary>
		public string Connection { get; set; }
		public string Schema { get; set; }
		public string Name { get; set; }
		public LinkedDatabaseInfo LinkedInfo { get; set; }
		/// <summary>An existing table is dropped and created again.</summary>
		public bool DropIfExists { get; set; }
		/// <summary>An existing table is filled as it is.</summary>
		public bool UseIfExists { get; set; }

		NameWithSchema GetName(IShellContext context)
		{
			return new NameWithSchema(Schema != null ? context.Replace(Schema) : null, context.Replace(Name));
		}

		/// <summary>Structure of the existing table, null when there is none.</summary>
		TableInfo TryReadTable(DbConnection conn, IDatabaseFactory factory, NameWithSchema name)
		{
			try
			{
				var res = TabularDatabaseObject.ReadRowFormat(conn, factory, "SELECT * FROM " + TabularDatabaseObject.FormatName(factory.CreateDialect(), LinkedInfo, name.Schema, name.Name));
				res.FullName = name;
				return res;
			}
			catch (DbException)
			{
				return null;
			}
		}

		public TableInfo GetRowFormat(IShellContext context)
		{
			var provider = ConnectionProvider.Resolve(context, Connection);
			using (var conn = provider.Connect())
			{
				return TryReadTable(conn, provider.Factory, GetName(context));
			}
		}

		public void WriteRows(ICdlReader reader, IShellContext context, bool cleanTarget, bool allowBulkCopy)
		{
			var provider = ConnectionProvider.Resolve(context, Connection);
			var factory = provider.Factory;
			var name = GetName(context);
			using (var conn = provider.Connect())
			{
				var dmp = factory.CreateDumper(new ConnectionSqlOutputStream(conn, null, factory.CreateDialect()), new SqlFormatProperties());
				var existing = TryReadTable(conn, factory, name);
				if (existing != null && !UseIfExists)
				{
					if (!DropIfExists)
						throw new Exception("DBSH-00000 Table " + name + " already exists");
					dmp.DropTable(existing, false);
					dmp.EndCommand();
					existing = null;
				}
				if (existing == null)
				{
					existing = CreateStructure(reader.Structure, name, factory);
					dmp.CreateTable(existing);
					dmp.EndCommand();
					context.OutputMessage("Created table " + name);
				}
				TabularDatabaseObject.InsertRows(conn, factory, existing, reader, cleanTarget);
			}
		}

		/// <summary>The incoming columns with types the target engine knows; identities become plain columns (their values are copied).</summary>
		static TableInfo CreateStructure(TableInfo source, NameWithSchema name, IDatabaseFactory factory)
		{
			var res = new TableInfo(null) { FullName = name };
			var known = Enum.GetNames(factory.CreateDialect().SpecificTypeEnum);
			bool sqlite = factory.Identifiers.Contains("sqlite");
			foreach (var src in source.Columns)
			{
				var col = new ColumnInfo(res) { Name = src.Name, DataType = src.DataType, Length = src.Length, Precision = src.Precision, Scale = src.Scale, NotNull = src.NotNull };
				string type = (col.DataType ?? "").ToLowerInvariant();
				if (sqlite)
				{
					// SQLite takes any type name but no "max" length
					if (col.DataType == null) col.DataType = "text";
					if (col.Length < 0) col.Length = 0;
				}
				else if (!known.Any(x => String.Equals(x, type, StringComparison.OrdinalIgnoreCase)))
				{
					SetGenericType(col, src.CommonType);
				}
				else if ((type == "decimal" || type == "numeric") && col.Precision <= 0)
				{
					col.Precision = 38;
					col.Scale = 10;
				}
				else if ((type.Contains("char") || type.Contains("binary")) && col.Length == 0)
				{
					col.Length = -1;
				}
				res.Columns.Add(col);
			}
			if (source.PrimaryKey != null && source.PrimaryKey.Columns.All(c => res.FindColumn(c.RefColumnName) != null))
			{
				var pk = new PrimaryKeyInfo(res);
				pk.Columns.AddRange(source.PrimaryKey.Columns.Select(c => new ColumnReference { RefColumn = res.FindColumn(c.RefColumnName) }));
				res.PrimaryKey = pk;
			}
			return res;
		}

		/// <summary>SQL Server type for a column whose type comes from another engine or from a file.</summary>
		static void SetGenericType(ColumnInfo col, DbTypeBase type)
		{
			col.Length = 0;
			if (type is DbTypeInt) col.DataType = "bigint";
			else if (type is DbTypeNumeric)
			{
				col.DataType = "decimal";
				if (col.Precision <= 0) { col.Precision = 38; col.Scale = 10; }
			}
			else if (type is DbTypeFloat) col.DataType = "float";
			else if (type is DbTypeDatetime) col.DataType = "datetime2";
			else if (type is DbTypeLogical) col.DataType = "bit";
			else if (type is DbTypeGuid) col.DataType = "uniqueidentifier";
			else if (type is DbTypeBinary) { col.DataType = "varbinary"; col.Length = -1; }
			else { col.DataType = "nvarchar"; col.Length = -1; }
		}

		public override string ToString()
		{
			return new NameWithSchema(Schema, Name).ToString();
		}
	}
}
