// Stand-in for DbShell's alter plan: the CREATE/ALTER/DROP/RENAME steps between two structures, completed with their dependencies and run through ISqlDumper.
using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.DbDiff
{
	public enum DbDiffActionType
	{
		Unchanged,
		Add,
		Alter,
		Drop,
	}

	/// <summary>Options of structure comparison and alter scripts (the defaults are used).</summary>
	public class DbDiffOptions
	{
	}

	/// <summary>One step of an alter plan.</summary>
	public class AlterOperation
	{
		public DbDiffActionType Action;
		/// <summary>The object as it is before the step (drop, rename, change), or the new object (add).</summary>
		public DatabaseObjectInfo OldObject;
		/// <summary>The object as it is after the step (add, change).</summary>
		public DatabaseObjectInfo NewObject;
		public string NewName;
		public string NewSchema;
		/// <summary>Table rebuilt as a new table (when the dialect can't change it in place).</summary>
		public TableInfo RecreateOld, RecreateNew;
		/// <summary>The dialect needs identity insert switched on to copy identity values.</summary>
		public bool IdentityInsert;

		internal TableInfo Table
		{
			get
			{
				var obj = OldObject ?? NewObject;
				if (obj is TableInfo t) return t;
				if (obj is ColumnInfo c) return c.OwnerTable;
				if (obj is ConstraintInfo k) return k.OwnerTable;
				return RecreateOld;
			}
		}

		/// <summary>Position in the script: dropping foreign keys first, creating them last.</summary>
		internal int Phase
		{
			get
			{
				var obj = OldObject ?? NewObject;
				if (RecreateOld != null) return 7;
				switch (Action)
				{
					case DbDiffActionType.Drop:
						if (obj is ForeignKeyInfo) return 0;
						if (obj is ConstraintInfo) return 1;
						if (obj is ColumnInfo) return 3;
						if (obj is TableInfo) return 4;
						return 2;
					case DbDiffActionType.Add:
						if (obj is TableInfo) return 6;
						if (obj is ColumnInfo) return 8;
						if (obj is ForeignKeyInfo) return 12;
						if (obj is ConstraintInfo) return 10;
						return 13;
					default:
						if (obj is TableInfo) return 5;
						if (obj is ColumnInfo) return NewObject != null ? 9 : 7;
						if (obj is ConstraintInfo) return 11;
						return 13;
				}
			}
		}

		public void Run(ISqlDumper dmp, DbDiffOptions opts)
		{
			if (RecreateOld != null)
			{
				RunRecreate(dmp);
				return;
			}
			var obj = OldObject ?? NewObject;
			switch (Action)
			{
				case DbDiffActionType.Add:
					Create(dmp, NewObject);
					break;
				case DbDiffActionType.Drop:
					Drop(dmp, OldObject);
					break;
				case DbDiffActionType.Alter:
					if (NewName != null) Rename(dmp, OldObject, NewName);
					else if (NewSchema != null) ChangeSchema(dmp, OldObject, NewSchema);
					else if (obj is ColumnInfo) ChangeColumn(dmp, (ColumnInfo)OldObject, (ColumnInfo)NewObject);
					else AlterSqlObject(dmp, NewObject);
					break;
			}
			dmp.EndCommand();
		}

		/// <summary>A rename of the column (and of its table) runs before, so the old column is addressed by its new name.</summary>
		static void ChangeColumn(ISqlDumper dmp, ColumnInfo oldCol, ColumnInfo newCol)
		{
			if (oldCol.Name != newCol.Name || oldCol.OwnerTable != newCol.OwnerTable)
			{
				var renamed = oldCol.CloneColumn(newCol.OwnerTable);
				renamed.Name = newCol.Name;
				oldCol = renamed;
			}
			dmp.ChangeColumn(oldCol, newCol);
		}

		static void Create(ISqlDumper dmp, DatabaseObjectInfo obj)
		{
			switch (obj)
			{
				case TableInfo t: dmp.CreateTable(t); break;
				case ColumnInfo c: dmp.CreateColumn(c); break;
				case PrimaryKeyInfo pk: dmp.CreatePrimaryKey(pk); break;
				case ForeignKeyInfo fk: dmp.CreateForeignKey(fk); break;
				case UniqueInfo uq: dmp.CreateUnique(uq); break;
				case IndexInfo ix: dmp.CreateIndex(ix); break;
				case CheckInfo ck: dmp.CreateCheck(ck); break;
				case ViewInfo v: dmp.CreateView(v); break;
				case StoredProcedureInfo sp: dmp.CreateStoredProcedure(sp); break;
				case FunctionInfo f: dmp.CreateFunction(f); break;
				case TriggerInfo tr: dmp.CreateTrigger(tr); break;
			}
		}

		static void Drop(ISqlDumper dmp, DatabaseObjectInfo obj)
		{
			switch (obj)
			{
				case TableInfo t: dmp.DropTable(t, false); break;
				case ColumnInfo c: dmp.DropColumn(c); break;
				case PrimaryKeyInfo pk: dmp.DropPrimaryKey(pk); break;
				case ForeignKeyInfo fk: dmp.DropForeignKey(fk); break;
				case UniqueInfo uq: dmp.DropUnique(uq); break;
				case IndexInfo ix: dmp.DropIndex(ix); break;
				case CheckInfo ck: dmp.DropCheck(ck); break;
				case ViewInfo v: dmp.DropView(v, false); break;
				case StoredProcedureInfo sp: dmp.DropStoredProcedure(sp, false); break;
				case FunctionInfo f: dmp.DropFunction(f, false); break;
				case TriggerInfo tr: dmp.DropTrigger(tr, false); break;
			}
		}

		static void Rename(ISqlDumper dmp, DatabaseObjectInfo obj, string newName)
		{
			switch (obj)
			{
				case TableInfo t: dmp.RenameTable(t, newName); break;
				case ColumnInfo c: dmp.RenameColumn(c, newName); break;
				case ConstraintInfo k: dmp.RenameConstraint(k, newName); break;
				case ViewInfo v: dmp.RenameView(v, newName); break;
				case StoredProcedureInfo sp: dmp.RenameStoredProcedure(sp, newName); break;
				case FunctionInfo f: dmp.RenameFunction(f, newName); break;
				case TriggerInfo tr: dmp.RenameTrigger(tr, newName); break;
			}
		}

		static void ChangeSchema(ISqlDumper dmp, DatabaseObjectInfo obj, string newSchema)
		{
			switch (obj)
			{
				case TableInfo t: dmp.ChangeTableSchema(t, newSchema); break;
				case ViewInfo v: dmp.ChangeViewSchema(v, newSchema); break;
				case StoredProcedureInfo sp: dmp.ChangeStoredProcedureSchema(sp, newSchema); break;
				case FunctionInfo f: dmp.ChangeFunctionSchema(f, newSchema); break;
				case TriggerInfo tr: dmp.ChangeTriggerSchema(tr, newSchema); break;
			}
		}

		static void AlterSqlObject(ISqlDumper dmp, DatabaseObjectInfo obj)
		{
			switch (obj)
			{
				case ViewInfo v: dmp.AlterView(v); break;
				case StoredProcedureInfo sp: dmp.AlterStoredProcedure(sp); break;
				case FunctionInfo f: dmp.AlterFunction(f); break;
				case TriggerInfo tr: dmp.AlterTrigger(tr); break;
			}
		}

		/// <summary>Creates the new table under a temporary name, copies the kept columns, drops the old table and renames the new one.</summary>
		void RunRecreate(ISqlDumper dmp)
		{
			var tmp = RecreateNew.CloneTable(RecreateNew.OwnerDatabase);
			tmp.FullName = new NameWithSchema(RecreateNew.Schema, "temp_" + RecreateNew.Name);
			foreach (var fk in tmp.ForeignKeys.ToList())
			{
				// foreign keys to the table itself point to the final name
				if (fk.RefTableFullName == RecreateNew.FullName || fk.RefTableFullName == RecreateOld.FullName) fk.RefTableFullName = RecreateNew.FullName;
			}
			tmp.Indexes.Clear();
			bool sqlite = DmlFramework.DmlfCommandBase.IsSqlite(dmp);
			if (sqlite) dmp.PutCmd("^pragma foreign_keys = OFF");
			dmp.CreateTable(tmp);
			dmp.EndCommand();
			var pairs = RecreateNew.Columns
				.Select(n => new { n, o = RecreateOld.Columns.FirstOrDefault(x => x.GroupId == n.GroupId) ?? RecreateOld.FindColumn(n.Name) })
				.Where(x => x.o != null && x.n.ComputedExpression == null)
				.ToList();
			if (pairs.Count > 0)
			{
				bool identity = IdentityInsert && pairs.Any(x => x.n.AutoIncrement);
				if (identity) dmp.AllowIdentityInsert(tmp.FullName, true);
				dmp.PutCmd("^insert ^into %f (%,i) ^select %,i ^from %f", tmp.FullName, pairs.Select(x => x.n.Name).ToList(), pairs.Select(x => x.o.Name).ToList(), RecreateOld.FullName);
				if (identity) dmp.AllowIdentityInsert(tmp.FullName, false);
			}
			dmp.DropTable(RecreateOld, false);
			dmp.EndCommand();
			dmp.RenameTable(tmp, RecreateNew.Name);
			if (sqlite) dmp.PutCmd("^pragma foreign_keys = ON");
			foreach (var ix in RecreateNew.Indexes)
			{
				dmp.CreateIndex(ix);
				dmp.EndCommand();
			}
		}
	}

	public class AlterPlan
	{
		public DatabaseInfo Structure { get; private set; }
		public List<AlterOperation> Operations { get; private set; } = new List<AlterOperation>();

		public AlterPlan(DatabaseInfo structure)
		{
			Structure = structure;
		}

		internal void Add(DbDiffActionType action, DatabaseObjectInfo oldObject, DatabaseObjectInfo newObject, string newName = null, string newSchema = null)
		{
			Operations.Add(new AlterOperation { Action = action, OldObject = oldObject, NewObject = newObject, NewName = newName, NewSchema = newSchema });
		}

		bool IsDropped(DatabaseObjectInfo obj)
		{
			return Operations.Any(x => x.Action == DbDiffActionType.Drop && ReferenceEquals(x.OldObject, obj));
		}

		bool IsCreated(DatabaseObjectInfo obj)
		{
			return Operations.Any(x => x.Action == DbDiffActionType.Add && ReferenceEquals(x.NewObject, obj));
		}

		static bool UsesColumn(ConstraintInfo cnt, string column)
		{
			if (cnt is ColumnsConstraintInfo cc && cc.Columns.Any(x => String.Equals(x.RefColumnName, column, StringComparison.OrdinalIgnoreCase))) return true;
			if (cnt is CheckInfo ck && ck.Definition != null && ck.Definition.IndexOf(column, StringComparison.OrdinalIgnoreCase) >= 0) return true;
			return false;
		}

		/// <summary>Foreign keys of other tables that refer to the table.</summary>
		IEnumerable<ForeignKeyInfo> ReferencesTo(TableInfo table)
		{
			var db = table.OwnerDatabase ?? Structure;
			if (db == null) return Enumerable.Empty<ForeignKeyInfo>();
			return db.Tables.Where(t => t.FullName != table.FullName).SelectMany(t => t.ForeignKeys).Where(fk => fk.RefTableFullName == table.FullName).ToList();
		}

		/// <summary>Adds the steps that other steps need: constraints on dropped or changed columns, and references to dropped tables and keys.</summary>
		public void AddLogicalDependencies(SqlDumperCaps caps, DbDiffOptions opts)
		{
			foreach (var op in Operations.ToList())
			{
				if (op.OldObject is ColumnInfo col && (op.Action == DbDiffActionType.Drop || (op.Action == DbDiffActionType.Alter && op.NewObject != null)))
				{
					var table = col.OwnerTable;
					if (table == null) continue;
					foreach (var cnt in table.Constraints.Where(x => UsesColumn(x, col.Name)).ToList())
					{
						DropAndRecreate(cnt, op.Action == DbDiffActionType.Alter ? FindNewVersion(cnt, ((ColumnInfo)op.NewObject).OwnerTable) : null);
					}
					foreach (var fk in ReferencesTo(table).Where(fk => fk.RefColumns.Any(x => String.Equals(x.RefColumnName, col.Name, StringComparison.OrdinalIgnoreCase))).ToList())
					{
						DropAndRecreate(fk, op.Action == DbDiffActionType.Alter ? fk : null);
					}
				}
				if (op.Action == DbDiffActionType.Drop && op.OldObject is TableInfo dropped)
				{
					// a reference from a table dropped too is dropped first where the dialect can (the tables may be dropped in any order)
					foreach (var fk in ReferencesTo(dropped).Where(fk => caps.DropConstraint || !Operations.Any(x => x.Action == DbDiffActionType.Drop && x.OldObject is TableInfo t && t.FullName == fk.OwnerTable.FullName)).ToList())
					{
						DropAndRecreate(fk, null);
					}
				}
				if (op.Action == DbDiffActionType.Drop && (op.OldObject is PrimaryKeyInfo || op.OldObject is UniqueInfo))
				{
					var key = (ColumnsConstraintInfo)op.OldObject;
					var recreated = Operations.Any(x => x.Action == DbDiffActionType.Add && x.NewObject is ColumnsConstraintInfo k && k.GroupId == key.GroupId);
					foreach (var fk in ReferencesTo(key.OwnerTable).Where(fk => fk.RefColumns.Select(x => x.RefColumnName).SequenceEqual(key.Columns.Select(x => x.RefColumnName), StringComparer.OrdinalIgnoreCase)).ToList())
					{
						DropAndRecreate(fk, recreated ? fk : null);
					}
				}
			}
		}

		/// <summary>Version of a constraint in the new table (same GroupId, else same kind and name), null when it is dropped.</summary>
		static ConstraintInfo FindNewVersion(ConstraintInfo cnt, TableInfo newTable)
		{
			if (newTable == null) return null;
			return newTable.Constraints.FirstOrDefault(x => x.GroupId == cnt.GroupId)
				?? newTable.Constraints.FirstOrDefault(x => x.ObjectType == cnt.ObjectType && cnt.ConstraintName != null && String.Equals(x.ConstraintName, cnt.ConstraintName, StringComparison.OrdinalIgnoreCase));
		}

		void DropAndRecreate(ConstraintInfo oldCnt, ConstraintInfo newCnt)
		{
			if (!IsDropped(oldCnt))
			{
				// a constraint already re-created by the plan keeps its drop/create pair
				bool hasCreate = Operations.Any(x => x.Action == DbDiffActionType.Add && x.NewObject is ConstraintInfo k && k.GroupId == oldCnt.GroupId);
				Add(DbDiffActionType.Drop, oldCnt, null);
				if (hasCreate) return;
			}
			if (newCnt != null && !IsCreated(newCnt) && !Operations.Any(x => x.Action == DbDiffActionType.Add && x.NewObject is ConstraintInfo k && k.GroupId == newCnt.GroupId))
			{
				Add(DbDiffActionType.Add, null, newCnt);
			}
		}

		/// <summary>Rewrites table changes the dialect can't make in place as a rebuild of the table, and orders the steps.</summary>
		public void Transform(SqlDumperCaps caps, DbDiffOptions opts)
		{
			var rebuilt = new List<AlterOperation>();
			foreach (var group in Operations.Where(x => !((x.OldObject ?? x.NewObject) is TableInfo) && x.Table != null && x.RecreateOld == null).GroupBy(x => x.Table.FullName).ToList())
			{
				if (!group.Any(x => !CanDo(caps, x))) continue;
				var newTable = group.Select(x => x.NewObject).OfType<ColumnInfo>().Select(x => x.OwnerTable).FirstOrDefault()
					?? group.Select(x => x.NewObject).OfType<ConstraintInfo>().Select(x => x.OwnerTable).FirstOrDefault();
				var oldTable = group.Select(x => x.OldObject).OfType<ColumnInfo>().Select(x => x.OwnerTable).FirstOrDefault(x => x != newTable)
					?? group.Select(x => x.OldObject).OfType<ConstraintInfo>().Select(x => x.OwnerTable).FirstOrDefault(x => x != newTable);
				if (oldTable == null || newTable == null || ReferenceEquals(oldTable, newTable)) continue;
				foreach (var op in group)
				{
					Operations.Remove(op);
				}
				rebuilt.Add(new AlterOperation { Action = DbDiffActionType.Alter, RecreateOld = oldTable, RecreateNew = newTable, IdentityInsert = caps.AllowIdentityInsert });
			}
			Operations.AddRange(rebuilt);
			var ordered = Operations.Select((op, index) => new { op, index }).OrderBy(x => x.op.Phase).ThenBy(x => x.index).Select(x => x.op).ToList();
			Operations.Clear();
			Operations.AddRange(ordered);
		}

		static bool CanDo(SqlDumperCaps caps, AlterOperation op)
		{
			var obj = op.OldObject ?? op.NewObject;
			switch (op.Action)
			{
				case DbDiffActionType.Add:
					if (obj is ColumnInfo) return caps.AddColumn;
					if (obj is IndexInfo) return caps.AddIndex;
					return caps.AddConstraint;
				case DbDiffActionType.Drop:
					if (obj is ColumnInfo) return caps.DropColumn;
					if (obj is IndexInfo) return caps.DropIndex;
					return caps.DropConstraint;
				default:
					if (obj is ColumnInfo) return op.NewName != null ? caps.RenameColumn : caps.ChangeColumn;
					if (obj is IndexInfo) return caps.RenameIndex;
					return caps.RenameConstraint;
			}
		}

		public AlterRunner CreateRunner()
		{
			return new AlterRunner(this);
		}
	}

	/// <summary>Writes an alter plan's steps as commands.</summary>
	public class AlterRunner
	{
		readonly AlterPlan _plan;

		public AlterRunner(AlterPlan plan)
		{
			_plan = plan;
		}

		public void Run(ISqlDumper dmp, DbDiffOptions opts)
		{
			foreach (var op in _plan.Operations)
			{
				op.Run(dmp, opts);
			}
		}
	}
}
