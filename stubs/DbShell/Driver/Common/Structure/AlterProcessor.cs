// Stand-in for DbShell's structure alter processor: removes objects from a (cloned) DatabaseInfo, matching them by GroupId or name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DbShell.Driver.Common.Structure
{
	public class DatabaseInfoAlterProcessor
	{
		readonly DatabaseInfo _db;

		public DatabaseInfoAlterProcessor(DatabaseInfo db)
		{
			_db = db;
		}

		static bool Same(NamedObjectInfo a, NamedObjectInfo b)
		{
			return a.GroupId == b.GroupId || a.FullName == b.FullName;
		}

		static bool SameConstraint(ConstraintInfo a, ConstraintInfo b)
		{
			return a.GroupId == b.GroupId || (a.ObjectType == b.ObjectType && a.ConstraintName == b.ConstraintName);
		}

		TableInfo FindTable(TableInfo table)
		{
			return table == null ? null : _db.Tables.FirstOrDefault(x => Same(x, table));
		}

		/// <summary>Drops the counterpart of obj (an object of this database or of its original) with what depends on it.</summary>
		public void DropObject(DatabaseObjectInfo obj)
		{
			switch (obj)
			{
				case TableInfo table:
					var t = FindTable(table);
					if (t == null) return;
					_db.Tables.Remove(t);
					foreach (var other in _db.Tables) other.ForeignKeys.RemoveAll(fk => fk.RefTableFullName == t.FullName);
					_db.Triggers.RemoveAll(x => x.RelatedObjectName == t.FullName);
					break;
				case ViewInfo view:
					_db.Views.RemoveAll(x => Same(x, view));
					break;
				case StoredProcedureInfo sp:
					_db.StoredProcedures.RemoveAll(x => Same(x, sp));
					break;
				case FunctionInfo fn:
					_db.Functions.RemoveAll(x => Same(x, fn));
					break;
				case TriggerInfo tr:
					_db.Triggers.RemoveAll(x => Same(x, tr));
					break;
				case ColumnInfo col:
					var ct = FindTable(col.OwnerTable);
					if (ct == null) return;
					var c = ct.Columns.FirstOrDefault(x => x.GroupId == col.GroupId) ?? ct.FindColumn(col.Name);
					if (c == null) return;
					ct.Columns.Remove(c);
					foreach (var cnt in ct.Constraints.OfType<ColumnsConstraintInfo>().Where(x => x.Columns.Any(r => r.RefColumnName == c.Name)).ToList()) DropConstraint(ct, cnt);
					break;
				case ConstraintInfo cons:
					var owner = FindTable(cons.OwnerTable);
					var found = owner?.Constraints.FirstOrDefault(x => SameConstraint(x, cons));
					if (found != null) DropConstraint(owner, found);
					break;
			}
		}

		static void DropConstraint(TableInfo table, ConstraintInfo cnt)
		{
			if (table.PrimaryKey == cnt) table.PrimaryKey = null;
			table.Uniques.Remove(cnt as UniqueInfo);
			table.Indexes.Remove(cnt as IndexInfo);
			table.ForeignKeys.Remove(cnt as ForeignKeyInfo);
			table.Checks.Remove(cnt as CheckInfo);
		}
	}
}
