// Stand-in for DbShell's ChangeSetModel: the pending inserts, updates and deletes of a data grid, saved as .changeset XML and written as DML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Common.ChangeSet
{
	public class ChangeSetModel
	{
		[XmlCollection(typeof(ChangeSetInsertItem))]
		public List<ChangeSetInsertItem> Inserts { get; set; } = new List<ChangeSetInsertItem>();

		[XmlCollection(typeof(ChangeSetUpdateItem))]
		public List<ChangeSetUpdateItem> Updates { get; set; } = new List<ChangeSetUpdateItem>();

		[XmlCollection(typeof(ChangeSetDeleteItem))]
		public List<ChangeSetDeleteItem> Deletes { get; set; } = new List<ChangeSetDeleteItem>();

		/// <summary>Applies to every update (as ChangeSetUpdateItem.UpdateReferences).</summary>
		[XmlElem]
		public bool UpdateReferences { get; set; }

		[XmlElem]
		public bool DisableReferencedForeignKeys { get; set; }

		/// <summary>Applies to every delete (as ChangeSetDeleteItem.DeleteReferencesCascade).</summary>
		[XmlElem]
		public bool DeleteReferencesCascade { get; set; }

		/// <summary>Tables whose rows cascading deletes leave alone.</summary>
		[XmlCollection(typeof(NameWithSchema))]
		public List<NameWithSchema> DeleteSkipList { get; set; } = new List<NameWithSchema>();

		public bool HasChanges()
		{
			return Inserts.Count > 0 || Updates.Count > 0 || Deletes.Count > 0;
		}

		public static ChangeSetModel LoadFromFile(string fileName)
		{
			var doc = new XmlDocument();
			doc.Load(fileName);
			var res = new ChangeSetModel();
			XmlTool.LoadProperties(res, doc.DocumentElement);
			return res;
		}

		/// <summary>Writes the INSERT, UPDATE and DELETE commands; db (optional) gives column types, keys and references.</summary>
		public void DumpSql(ISqlDumper dmp, DatabaseInfo db)
		{
			// items still being edited (no table chosen yet) are left out
			foreach (var ins in Inserts.Where(x => !String.IsNullOrEmpty(x.TargetTable?.Name)))
			{
				DumpInsert(dmp, db, ins);
			}
			foreach (var upd in Updates.Where(x => !String.IsNullOrEmpty(x.TargetTable?.Name)))
			{
				var items = new List<ChangeSetUpdateItem> { upd };
				if (upd.UpdateReferences || UpdateReferences) items.AddRange(upd.GenerateCascadeUpdates(db));
				var disabled = upd.DisableReferencedForeignKeys || DisableReferencedForeignKeys ? GetReferencingKeys(db, upd.TargetTable) : new List<ForeignKeyInfo>();
				SetForeignKeysEnabled(dmp, disabled, false);
				foreach (var item in items)
				{
					DumpUpdate(dmp, db, item);
				}
				SetForeignKeysEnabled(dmp, disabled, true);
			}
			foreach (var del in Deletes.Where(x => !String.IsNullOrEmpty(x.TargetTable?.Name)))
			{
				bool cascade = del.DeleteReferencesCascade || DeleteReferencesCascade;
				if (cascade)
				{
					foreach (var item in del.GenerateCascadeDeletions(db))
					{
						if (!IsSkipped(item.TargetTable)) DumpDelete(dmp, db, item);
					}
					if (IsSkipped(del.TargetTable)) continue;
				}
				DumpDelete(dmp, db, del);
			}
		}

		bool IsSkipped(NameWithSchema table)
		{
			return DeleteSkipList.Any(x => x == table || (x != null && table != null && String.Equals(x.Name, table.Name, StringComparison.OrdinalIgnoreCase)
				&& String.Equals(x.Schema ?? "", table.Schema ?? "", StringComparison.OrdinalIgnoreCase)));
		}

		static List<ForeignKeyInfo> GetReferencingKeys(DatabaseInfo db, NameWithSchema table)
		{
			var tab = ChangeSetItem.FindTable(db, table);
			return tab == null ? new List<ForeignKeyInfo>() : tab.GetReferences().ToList();
		}

		static void SetForeignKeysEnabled(ISqlDumper dmp, List<ForeignKeyInfo> fks, bool enabled)
		{
			if (fks.Count == 0) return;
			if (DmlfCommandBase.IsSqlite(dmp))
			{
				dmp.PutCmd("^pragma foreign_keys = %s", enabled ? "ON" : "OFF");
				return;
			}
			foreach (var fk in fks)
			{
				if (enabled) dmp.PutCmd("^alter ^table %f ^with ^check ^check ^constraint %i", fk.OwnerTable.FullName, fk.ConstraintName);
				else dmp.PutCmd("^alter ^table %f ^nocheck ^constraint %i", fk.OwnerTable.FullName, fk.ConstraintName);
			}
		}

		static void DumpInsert(ISqlDumper dmp, DatabaseInfo db, ChangeSetInsertItem ins)
		{
			var table = ChangeSetItem.FindTable(db, ins.TargetTable);
			bool identity = table != null && table.Columns.Any(c => c.AutoIncrement && ins.Values.Any(v => String.Equals(v.Column, c.Name, StringComparison.OrdinalIgnoreCase)));
			if (identity) dmp.AllowIdentityInsert(table.FullName, true);
			if (ins.Values.Count == 0)
			{
				dmp.PutCmd("^insert ^into %f ^default ^values", ins.TargetTable);
			}
			else
			{
				dmp.PutCmd("^insert ^into %f (%,i) ^values (%,v)", ins.TargetTable, ins.Values.Select(x => x.Column).ToList(), ins.Values.Select(x => x.Value).ToList());
			}
			if (identity) dmp.AllowIdentityInsert(table.FullName, false);
		}

		static void DumpUpdate(ISqlDumper dmp, DatabaseInfo db, ChangeSetUpdateItem upd)
		{
			if (upd.Values.Count == 0) return;
			DmlfConditionBase cond;
			if (!CompileConditions(dmp, db, upd.TargetTable, upd.Conditions, out cond)) return;
			var cmd = new DmlfUpdate { UpdateTarget = new DmlfSource { TableOrView = upd.TargetTable } };
			foreach (var val in upd.Values)
			{
				cmd.Columns.Add(new DmlfUpdateField { TargetColumn = val.Column, Expr = new DmlfLiteralExpression { Value = val.Value } });
			}
			if (cond != null) cmd.Where = new DmlfWhere { Condition = cond };
			cmd.GenSql(dmp);
			dmp.EndCommand();
		}

		static void DumpDelete(ISqlDumper dmp, DatabaseInfo db, ChangeSetDeleteItem del)
		{
			DmlfConditionBase cond;
			if (!CompileConditions(dmp, db, del.TargetTable, del.Conditions, out cond)) return;
			var cmd = new DmlfDelete { DeleteTarget = new DmlfSource { TableOrView = del.TargetTable } };
			if (cond != null) cmd.Where = new DmlfWhere { Condition = cond };
			cmd.GenSql(dmp);
			dmp.EndCommand();
		}

		/// <summary>ANDs the parsed column filters; a filter that can't be parsed skips the command (with a comment) rather than widening it.</summary>
		static bool CompileConditions(ISqlDumper dmp, DatabaseInfo db, NameWithSchema tableName, List<ChangeSetCondition> conditions, out DmlfConditionBase result)
		{
			result = null;
			var table = ChangeSetItem.FindTable(db, tableName);
			var and = new DmlfAndCondition();
			foreach (var c in conditions)
			{
				var column = String.IsNullOrEmpty(c.Column) ? null : table?.FindColumn(c.Column);
				var expr = new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = column?.Name ?? c.Column } };
				var parsed = String.IsNullOrEmpty(c.Column) ? null : FilterParserTool.ParseFilterExpression(column?.CommonType, expr, c.Expression);
				if (parsed == null)
				{
					dmp.WriteRaw("-- skipped command on " + tableName + ": cannot parse condition " + c.Column + " " + (c.Expression ?? "").Replace('\n', ' ').Replace('\r', ' ') + Environment.NewLine);
					return false;
				}
				and.Conditions.Add(parsed);
			}
			if (and.Conditions.Count > 0) result = and;
			return true;
		}
	}
}
