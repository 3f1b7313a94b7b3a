// Stand-in for DbShell's SQLite dumper: writes SQLite SQL; what SQLite can't alter in place (column changes, keys, checks) it does by rebuilding the table.
using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Sqlite
{
	public class SqliteDumper : SqlDumper
	{
		public SqliteDumper(ISqlOutputStream stream, IDatabaseFactory factory, SqlFormatProperties props)
			: base(stream, factory, props)
		{
		}

		protected override bool SupportsSchemas
		{
			get { return false; }
		}

		protected override bool SupportsNamedDefaults
		{
			get { return false; }
		}

		static bool IsAutoIncrementKey(ColumnInfo col, PrimaryKeyInfo pk)
		{
			return col.AutoIncrement && col.ComputedExpression == null && pk != null && pk.Columns.Count == 1 && pk.Columns[0].RefColumnName == col.Name;
		}

		protected override bool IsInlinePrimaryKey(PrimaryKeyInfo pk, List<ColumnInfo> columns)
		{
			return columns.Any(c => IsAutoIncrementKey(c, pk));
		}

		/// <summary>An auto-increment key must be written as INTEGER PRIMARY KEY AUTOINCREMENT in its column.</summary>
		protected override void WriteColumnDefinition(ColumnInfo col, PrimaryKeyInfo pk)
		{
			if (IsAutoIncrementKey(col, pk))
			{
				Put("%i ^integer ^primary ^key ^autoincrement ^not ^null", col.Name);
				return;
			}
			base.WriteColumnDefinition(col, pk);
		}

		/// <summary>SQLite takes no "max" length: nvarchar(max) is written as nvarchar.</summary>
		protected override string GetTypeText(ColumnInfo col)
		{
			return col.LengthDisplay == "max" ? col.DataType : base.GetTypeText(col);
		}

		/// <summary>A rebuild earlier in the same script may have made the index already.</summary>
		public override void CreateIndex(IndexInfo index)
		{
			Put(index.IsUnique ? "^create ^unique ^index ^if ^not ^exists %i ^on %f (" : "^create ^index ^if ^not ^exists %i ^on %f (", index.ConstraintName, index.OwnerTable.FullName);
			WriteIndexColumns(index.Columns.Where(x => !x.IsIncluded));
			Put(")");
		}

		/// <summary>
		/// Rebuilds a table as SQLite prescribes: create the new form under a temporary name, copy the rows, drop the old table,
		/// rename the new one, then recreate its indexes and triggers. map returns the constraint to keep (or null to drop it);
		/// added is put in (replacing the one of the same kind and name); newColumn replaces oldColumn.
		/// </summary>
		void RebuildTable(TableInfo table, Func<ConstraintInfo, ConstraintInfo> map, ConstraintInfo added, ColumnInfo oldColumn = null, ColumnInfo newColumn = null)
		{
			var constraints = table.Constraints.Select(map).Where(x => x != null).ToList();
			if (added != null)
			{
				constraints.RemoveAll(x => x.GetType() == added.GetType() && (x is PrimaryKeyInfo || x.ConstraintName == added.ConstraintName));
				constraints.Add(added);
			}
			var columns = table.Columns.Select(c => oldColumn != null && c.Name == oldColumn.Name ? newColumn : c).ToList();
			var tmp = new NameWithSchema(null, "_rebuild_" + table.Name);
			// dropping the old table must not cascade to rows that reference it (the pragma has no effect inside a transaction)
			PutCmd("^pragma foreign_keys = ^off");
			WriteCreateTable(tmp, columns, constraints.OfType<PrimaryKeyInfo>().FirstOrDefault(), constraints.OfType<UniqueInfo>(), constraints.OfType<CheckInfo>(), constraints.OfType<ForeignKeyInfo>());
			EndCommand();
			var copied = columns.Where(c => c.ComputedExpression == null && (c == newColumn || table.FindColumn(c.Name) != null)).ToList();
			if (copied.Count > 0)
			{
				PutCmd("^insert ^into %f (%,i) ^select %,i ^from %f", tmp, copied.Select(c => c.Name), copied.Select(c => c == newColumn ? oldColumn.Name : c.Name), table.FullName);
			}
			PutCmd("^drop ^table %f", table.FullName);
			PutCmd("^alter ^table %f ^rename ^to %i", tmp, table.Name);
			// the last command is left for the caller to end
			Put("^pragma foreign_keys = ^on");
			foreach (var index in constraints.OfType<IndexInfo>())
			{
				EndCommand();
				CreateIndex(index);
			}
			if (table.OwnerDatabase != null)
			{
				foreach (var trigger in table.OwnerDatabase.Triggers.Where(x => x.RelatedObjectName != null && x.RelatedObjectName.Name == table.Name))
				{
					EndCommand();
					CreateTrigger(trigger);
				}
			}
		}

		static ConstraintInfo Keep(ConstraintInfo cnt)
		{
			return cnt;
		}

		static Func<ConstraintInfo, ConstraintInfo> Without(ConstraintInfo removed)
		{
			return x => x == removed || (x.GetType() == removed.GetType() && x.ConstraintName == removed.ConstraintName) ? null : x;
		}

		public override void ChangeColumn(ColumnInfo oldColumn, ColumnInfo newColumn)
		{
			Func<ConstraintInfo, ConstraintInfo> map = Keep;
			if (oldColumn.Name != newColumn.Name)
			{
				map = x =>
				{
					var cols = x as ColumnsConstraintInfo;
					if (cols == null || !cols.Columns.Any(c => c.RefColumnName == oldColumn.Name))
					{
						return x;
					}
					var res = (ColumnsConstraintInfo)x.CloneConstraint(x.OwnerTable);
					foreach (var c in res.Columns.Where(c => c.RefColumnName == oldColumn.Name))
					{
						c.RefColumnName = newColumn.Name;
					}
					return res;
				};
			}
			RebuildTable(oldColumn.OwnerTable, map, null, oldColumn, newColumn);
		}

		protected override void AddConstraint(ConstraintInfo cnt)
		{
			RebuildTable(cnt.OwnerTable, Keep, cnt);
		}

		protected override void DropConstraint(ConstraintInfo cnt)
		{
			RebuildTable(cnt.OwnerTable, Without(cnt), null);
		}

		public override void RenameConstraint(ConstraintInfo constraint, string newName)
		{
			var renamed = constraint.CloneConstraint(constraint.OwnerTable);
			renamed.ConstraintName = newName;
			if (constraint is IndexInfo index)
			{
				DropIndex(index);
				EndCommand();
				CreateIndex((IndexInfo)renamed);
				EndCommand();
				return;
			}
			RebuildTable(constraint.OwnerTable, x => x == constraint || (x.GetType() == constraint.GetType() && x.ConstraintName == constraint.ConstraintName) ? renamed : x, null);
			EndCommand();
		}

		public override void AlterView(ViewInfo view)
		{
			DropView(view, false);
			EndCommand();
			CreateView(view);
		}

		public override void AlterTrigger(TriggerInfo trigger)
		{
			DropTrigger(trigger, false);
			EndCommand();
			CreateTrigger(trigger);
		}

		public override void CreateStoredProcedure(StoredProcedureInfo proc)
		{
			throw new NotSupportedException("SQLite has no stored procedures");
		}

		public override void AlterStoredProcedure(StoredProcedureInfo proc)
		{
			throw new NotSupportedException("SQLite has no stored procedures");
		}

		public override void CreateFunction(FunctionInfo func)
		{
			throw new NotSupportedException("SQLite has no SQL functions");
		}

		public override void AlterFunction(FunctionInfo func)
		{
			throw new NotSupportedException("SQLite has no SQL functions");
		}

		protected override void DropSqlObject(NamedObjectInfo obj, string kind, bool testIfExists)
		{
			if (kind != "trigger")
			{
				throw new NotSupportedException("SQLite has no " + kind + " objects");
			}
			base.DropSqlObject(obj, kind, testIfExists);
		}
	}
}
