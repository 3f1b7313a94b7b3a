// Stand-in for DbShell's SQL Server dumper: writes T-SQL (IDENTITY, N'' literals, sp_rename, ALTER SCHEMA TRANSFER, SET IDENTITY_INSERT ...).
using System;
using System.Globalization;
using System.Linq;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.SqlServer
{
	public class SqlServerDumper : SqlDumper
	{
		public SqlServerDumper(ISqlOutputStream stream, IDatabaseFactory factory, SqlFormatProperties props)
			: base(stream, factory, props)
		{
		}

		protected override string QuoteString(string s)
		{
			return "N'" + s.Replace("'", "''") + "'";
		}

		protected override string FormatDateTime(DateTime dt)
		{
			return dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);
		}

		protected override string FormatBinary(byte[] bytes)
		{
			return "0x" + Convert.ToHexString(bytes);
		}

		/// <summary>Always schema-qualified, bracketed name, as sp_rename and OBJECT_ID expect it in a string.</summary>
		string ObjectText(NameWithSchema name, string child = null)
		{
			string res = String.IsNullOrEmpty(name.Schema) ? "" : Dialect.QuoteIdentifier(name.Schema) + ".";
			res += Dialect.QuoteIdentifier(name.Name);
			if (child != null)
			{
				res += "." + Dialect.QuoteIdentifier(child);
			}
			return res;
		}

		void Rename(string objectText, string newName, string kind)
		{
			if (kind != null)
			{
				PutCmd("^execute sp_rename %v, %v, %v", objectText, newName, kind);
			}
			else
			{
				PutCmd("^execute sp_rename %v, %v", objectText, newName);
			}
		}

		void PutIfExists(NameWithSchema name, string objectType)
		{
			if (objectType != null)
			{
				Put("^if ^object_id(%v, %v) ^is ^not ^null ", ObjectText(name), objectType);
			}
			else
			{
				Put("^if ^object_id(%v) ^is ^not ^null ", ObjectText(name));
			}
		}

		public override void AllowIdentityInsert(NameWithSchema table, bool allow)
		{
			// ended with its own ";" and newline, as scripts written without batch delimiters need
			PutCmd("^set ^identity_insert %f %k;&n", table, allow ? "on" : "off");
		}

		public override void TruncateTable(NameWithSchema table)
		{
			Put("^truncate ^table %f", table);
		}

		protected override void WriteAutoIncrement(ColumnInfo col)
		{
			Put(" ^identity");
		}

		public override void DropTable(TableInfo table, bool testIfExists)
		{
			if (testIfExists)
			{
				PutIfExists(table.FullName, "U");
			}
			Put("^drop ^table %f", table.FullName);
		}

		public override void RenameTable(TableInfo table, string newName)
		{
			Rename(ObjectText(table.FullName), newName, null);
		}

		public override void ChangeTableSchema(TableInfo table, string newSchema)
		{
			ChangeSqlObjectSchema(table, newSchema);
		}

		public override void DropColumn(ColumnInfo column)
		{
			if (column.DefaultConstraint != null)
			{
				PutCmd("^alter ^table %f ^drop ^constraint %i", column.OwnerTable.FullName, column.DefaultConstraint);
			}
			base.DropColumn(column);
		}

		public override void RenameColumn(ColumnInfo column, string newName)
		{
			Rename(ObjectText(column.OwnerTable.FullName, column.Name), newName, "COLUMN");
		}

		/// <summary>Renames, drops the old default, alters type and nullability, then adds the new default.</summary>
		public override void ChangeColumn(ColumnInfo oldColumn, ColumnInfo newColumn)
		{
			var table = oldColumn.OwnerTable.FullName;
			if (oldColumn.Name != newColumn.Name)
			{
				// ends its command itself
				RenameColumn(oldColumn, newColumn.Name);
			}
			bool pending = false;
			bool defaultChanged = oldColumn.DefaultValue != newColumn.DefaultValue || oldColumn.DefaultConstraint != newColumn.DefaultConstraint;
			if (defaultChanged && oldColumn.DefaultConstraint != null)
			{
				Put("^alter ^table %f ^drop ^constraint %i", table, oldColumn.DefaultConstraint);
				pending = true;
			}
			if (newColumn.ComputedExpression == null)
			{
				if (pending) EndCommand();
				Put("^alter ^table %f ^alter ^column %i %s %k", table, newColumn.Name, GetTypeText(newColumn), newColumn.NotNull ? "not null" : "null");
				pending = true;
			}
			if (defaultChanged && newColumn.DefaultValue != null)
			{
				if (pending) EndCommand();
				Put("^alter ^table %f ^add ", table);
				if (newColumn.DefaultConstraint != null)
				{
					Put("^constraint %i ", newColumn.DefaultConstraint);
				}
				Put("^default %s ^for %i", newColumn.DefaultValue, newColumn.Name);
			}
		}

		public override void CreateIndex(IndexInfo index)
		{
			var keyCols = index.Columns.Where(x => !x.IsIncluded);
			var included = index.Columns.Where(x => x.IsIncluded).Select(x => x.RefColumnName).ToList();
			if (index.IndexType == DbIndexType.HASH)
			{
				Put("^alter ^table %f ^add ^index %i ^hash (", index.OwnerTable.FullName, index.ConstraintName);
				WriteIndexColumns(keyCols);
				Put(") ^with (^bucket_count = 1024)");
				return;
			}
			Put("^create ");
			if (index.IsUnique)
			{
				Put("^unique ");
			}
			switch (index.IndexType)
			{
				case DbIndexType.CLUSTERED: Put("^clustered "); break;
				case DbIndexType.NONCLUSTERED_COLUMNSTORE: Put("^nonclustered ^columnstore "); break;
				case DbIndexType.CLUSTERED_COLUMNSTORE: Put("^clustered ^columnstore "); break;
			}
			Put("^index %i ^on %f", index.ConstraintName, index.OwnerTable.FullName);
			if (index.IndexType != DbIndexType.CLUSTERED_COLUMNSTORE)
			{
				Put(" (");
				WriteIndexColumns(keyCols);
				Put(")");
			}
			if (included.Count > 0)
			{
				Put(" ^include (%,i)", included);
			}
		}

		public override void DropIndex(IndexInfo index)
		{
			Put("^drop ^index %i ^on %f", index.ConstraintName, index.OwnerTable.FullName);
		}

		public override void RenameConstraint(ConstraintInfo constraint, string newName)
		{
			var table = constraint.OwnerTable.FullName;
			if (constraint is IndexInfo)
			{
				Rename(ObjectText(table, constraint.ConstraintName), newName, "INDEX");
			}
			else
			{
				Rename(ObjectText(new NameWithSchema(table.Schema, constraint.ConstraintName)), newName, "OBJECT");
			}
		}

		public override void DropView(ViewInfo view, bool testIfExists)
		{
			if (testIfExists)
			{
				PutIfExists(view.FullName, "V");
			}
			Put("^drop ^view %f", view.FullName);
		}

		protected override void DropSqlObject(NamedObjectInfo obj, string kind, bool testIfExists)
		{
			if (testIfExists)
			{
				PutIfExists(obj.FullName, null);
			}
			Put("^drop %k %f", kind, obj.FullName);
		}

		protected override void RenameSqlObject(NamedObjectInfo obj, string newName)
		{
			Rename(ObjectText(obj.FullName), newName, null);
		}

		protected override void ChangeSqlObjectSchema(NamedObjectInfo obj, string newSchema)
		{
			Put("^alter ^schema %i ^transfer %s", newSchema, ObjectText(obj.FullName));
		}
	}
}
