// Stand-in for DbShell's DbDiffTool: compares two structures (tables matched by GroupId, then name) and plans the steps from one to the other.
using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.DbDiff
{
	public static class DbDiffTool
	{
		static T Pair<T>(IEnumerable<T> candidates, T obj, Func<T, string> name)
			where T : DatabaseObjectInfo
		{
			return candidates.FirstOrDefault(x => x.GroupId == obj.GroupId)
				?? candidates.FirstOrDefault(x => String.Equals(name(x), name(obj), StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>Steps that turn oldTable into newTable (oldTable null: create newTable); db holds the tables referring to it.</summary>
		public static AlterPlan PlanAlterTable(TableInfo oldTable, TableInfo newTable, DbDiffOptions opts, DatabaseInfo db)
		{
			var plan = new AlterPlan(db);
			AlterTable(plan, oldTable, newTable, opts);
			return plan;
		}

		static void AlterTable(AlterPlan plan, TableInfo oldTable, TableInfo newTable, DbDiffOptions opts)
		{
			if (oldTable == null)
			{
				// the dumper's CREATE TABLE writes the columns, keys, checks, foreign keys and indexes
				plan.Add(DbDiffActionType.Add, null, newTable);
				return;
			}
			if (newTable == null)
			{
				plan.Add(DbDiffActionType.Drop, oldTable, null);
				return;
			}

			if (newTable.FullName != null && oldTable.FullName != null)
			{
				if (!String.Equals(oldTable.Schema ?? "", newTable.Schema ?? "", StringComparison.Ordinal) && newTable.Schema != null)
					plan.Add(DbDiffActionType.Alter, oldTable, newTable, null, newTable.Schema);
				if (oldTable.Name != newTable.Name)
					plan.Add(DbDiffActionType.Alter, oldTable, newTable, newTable.Name);
			}

			var oldCols = oldTable.Columns.ToList();
			foreach (var newCol in newTable.Columns)
			{
				var oldCol = Pair(oldCols, newCol, x => x.Name);
				if (oldCol == null)
				{
					plan.Add(DbDiffActionType.Add, null, newCol);
					continue;
				}
				oldCols.Remove(oldCol);
				// renames run after a rename of the table, so they address the column through the new table
				if (oldCol.Name != newCol.Name) plan.Add(DbDiffActionType.Alter, oldCol.CloneColumn(newTable), null, newCol.Name);
				if (!ColumnsEqual(oldCol, newCol)) plan.Add(DbDiffActionType.Alter, oldCol, newCol);
			}
			foreach (var oldCol in oldCols)
			{
				plan.Add(DbDiffActionType.Drop, oldCol, null);
			}

			var oldCnts = oldTable.Constraints.ToList();
			foreach (var newCnt in newTable.Constraints)
			{
				var oldCnt = oldCnts.FirstOrDefault(x => x.GroupId == newCnt.GroupId && x.ObjectType == newCnt.ObjectType)
					?? oldCnts.FirstOrDefault(x => x.ObjectType == newCnt.ObjectType && newCnt.ConstraintName != null && String.Equals(x.ConstraintName, newCnt.ConstraintName, StringComparison.OrdinalIgnoreCase));
				if (oldCnt == null)
				{
					plan.Add(DbDiffActionType.Add, null, newCnt);
					continue;
				}
				oldCnts.Remove(oldCnt);
				if (!ConstraintsEqual(oldCnt, newCnt, oldTable, newTable))
				{
					plan.Add(DbDiffActionType.Drop, oldCnt, null);
					plan.Add(DbDiffActionType.Add, null, newCnt);
				}
				else if (newCnt.ConstraintName != null && oldCnt.ConstraintName != newCnt.ConstraintName)
				{
					plan.Add(DbDiffActionType.Alter, oldCnt.CloneConstraint(newTable), null, newCnt.ConstraintName);
				}
			}
			foreach (var oldCnt in oldCnts)
			{
				plan.Add(DbDiffActionType.Drop, oldCnt, null);
			}
		}

		static bool ColumnsEqual(ColumnInfo a, ColumnInfo b)
		{
			return String.Equals(a.DataType, b.DataType, StringComparison.OrdinalIgnoreCase) && a.Length == b.Length && a.Precision == b.Precision
				&& a.Scale == b.Scale && a.NotNull == b.NotNull && a.AutoIncrement == b.AutoIncrement
				&& (a.ComputedExpression ?? "") == (b.ComputedExpression ?? "") && (a.DefaultValue ?? "") == (b.DefaultValue ?? "");
		}

		/// <summary>Column a of ta is paired with column b of tb (by GroupId, then name), so renamed columns still match.</summary>
		static bool SameColumn(TableInfo ta, string a, TableInfo tb, string b)
		{
			var cb = tb?.FindColumn(b);
			if (ta == null || cb == null) return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
			var ca = Pair(ta.Columns, cb, x => x.Name);
			return ca != null && String.Equals(ca.Name, a, StringComparison.OrdinalIgnoreCase);
		}

		static bool ConstraintsEqual(ConstraintInfo a, ConstraintInfo b, TableInfo ta, TableInfo tb)
		{
			if (a is ColumnsConstraintInfo ca && b is ColumnsConstraintInfo cb)
			{
				if (ca.Columns.Count != cb.Columns.Count) return false;
				for (int i = 0; i < ca.Columns.Count; i++)
				{
					if (!SameColumn(ta, ca.Columns[i].RefColumnName, tb, cb.Columns[i].RefColumnName)) return false;
					if (ca.Columns[i].IsDescending != cb.Columns[i].IsDescending || ca.Columns[i].IsIncluded != cb.Columns[i].IsIncluded) return false;
				}
			}
			if (a is ForeignKeyInfo fa && b is ForeignKeyInfo fb)
			{
				if (fa.RefTableFullName != fb.RefTableFullName || fa.OnDeleteAction != fb.OnDeleteAction || fa.OnUpdateAction != fb.OnUpdateAction) return false;
				if (!fa.RefColumns.Select(x => x.RefColumnName).SequenceEqual(fb.RefColumns.Select(x => x.RefColumnName), StringComparer.OrdinalIgnoreCase)) return false;
			}
			if (a is IndexInfo ia && b is IndexInfo ib && (ia.IsUnique != ib.IsUnique || ia.IndexType != ib.IndexType)) return false;
			if (a is CheckInfo ka && b is CheckInfo kb && (ka.Definition ?? "") != (kb.Definition ?? "")) return false;
			return true;
		}

		static void AlterSqlObjects<T>(AlterPlan plan, IEnumerable<T> oldObjects, IEnumerable<T> newObjects)
			where T : NamedObjectInfo
		{
			var olds = oldObjects.ToList();
			foreach (var obj in newObjects)
			{
				var old = Pair(olds, obj, x => x.FullName?.ToString());
				if (old == null)
				{
					plan.Add(DbDiffActionType.Add, null, obj);
					continue;
				}
				olds.Remove(old);
				if (old.Schema != obj.Schema && obj.Schema != null) plan.Add(DbDiffActionType.Alter, old, obj, null, obj.Schema);
				if (old.Name != obj.Name) plan.Add(DbDiffActionType.Alter, old, obj, obj.Name);
				if (Definition(old) != Definition(obj)) plan.Add(DbDiffActionType.Alter, old, obj);
			}
			foreach (var old in olds)
			{
				plan.Add(DbDiffActionType.Drop, old, null);
			}
		}

		static string Definition(NamedObjectInfo obj)
		{
			if (obj is ViewInfo v) return v.CreateSql ?? "";
			if (obj is ProgrammableInfo p) return p.CreateSql ?? "";
			return "";
		}

		/// <summary>Adds to the plan the steps that turn the source database into the target one.</summary>
		public static void AlterDatabase(AlterPlan plan, DatabaseInfo source, DatabaseInfo target, DbDiffOptions opts)
		{
			var oldTables = source.Tables.ToList();
			foreach (var table in target.Tables)
			{
				var old = Pair(oldTables, table, x => x.FullName?.ToString());
				if (old != null) oldTables.Remove(old);
				AlterTable(plan, old, table, opts);
			}
			foreach (var old in oldTables)
			{
				plan.Add(DbDiffActionType.Drop, old, null);
			}
			AlterSqlObjects(plan, source.Views, target.Views);
			AlterSqlObjects(plan, source.StoredProcedures, target.StoredProcedures);
			AlterSqlObjects(plan, source.Functions, target.Functions);
			AlterSqlObjects(plan, source.Triggers, target.Triggers);
		}
	}
}
