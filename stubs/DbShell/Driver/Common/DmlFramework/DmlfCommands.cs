// Stand-in for DbShell's DML framework commands: SELECT, INSERT ... SELECT, UPDATE and DELETE written through ISqlDumper.
using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.DmlFramework
{
	public abstract class DmlfCommandBase : DmlfBase
	{
		public List<DmlfFromItem> From { get; set; } = new List<DmlfFromItem>();
		public DmlfWhere Where { get; set; }

		/// <summary>The only FROM item; created on first read.</summary>
		public DmlfFromItem SingleFrom
		{
			get
			{
				if (From.Count == 0) From.Add(new DmlfFromItem());
				return From[0];
			}
			set
			{
				From.Clear();
				From.Add(value);
			}
		}

		/// <summary>ANDs the condition to WHERE; the existing condition objects are not changed (they may be shared).</summary>
		public void AddAndCondition(DmlfConditionBase condition)
		{
			if (Where == null || Where.Condition == null)
			{
				Where = new DmlfWhere { Condition = condition };
				return;
			}
			var and = new DmlfAndCondition();
			and.Conditions.Add(Where.Condition);
			and.Conditions.Add(condition);
			Where = new DmlfWhere { Condition = and };
		}

		/// <summary>Calls the action on every source of FROM and its joins.</summary>
		public void ForAllSources(Action<DmlfSource> action)
		{
			foreach (var item in From)
			{
				if (item.Source != null) action(item.Source);
				foreach (var rel in item.Relations)
				{
					if (rel.Reference != null) action(rel.Reference);
				}
			}
		}

		internal static bool IsSqlite(ISqlDumper dmp)
		{
			var ids = dmp.Factory?.Identifiers;
			return ids != null && ids.Any(x => x != null && x.IndexOf("sqlite", StringComparison.OrdinalIgnoreCase) >= 0);
		}

		/// <summary>Writes FROM with its joins; fallback is written when FROM has no source.</summary>
		protected void PutFrom(ISqlDumper dmp, DmlfSource fallback = null)
		{
			var items = From.Where(x => x.Source != null).ToList();
			if (items.Count == 0)
			{
				if (fallback == null) return;
				dmp.Put("&n^from ");
				fallback.GenSql(dmp);
				return;
			}
			dmp.Put("&n^from ");
			for (int i = 0; i < items.Count; i++)
			{
				if (i > 0) dmp.Put(", ");
				items[i].GenSql(dmp);
			}
		}

		protected void PutWhere(ISqlDumper dmp)
		{
			if (Where?.Condition == null) return;
			dmp.Put("&n^where ");
			Where.GenSql(dmp);
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			foreach (var f in From) yield return f;
			if (Where != null) yield return Where;
		}
	}

	public class DmlfSelect : DmlfCommandBase
	{
		public List<DmlfResultField> Columns { get; set; } = new List<DmlfResultField>();
		public bool SelectAll { get; set; }
		public int? TopRecords { get; set; }
		public DmlfSortOrderCollection OrderBy { get; set; }
		public DmlfGroupByCollection GroupBy { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			bool sqlite = IsSqlite(dmp);
			dmp.Put("^select ");
			if (TopRecords != null && !sqlite) dmp.Put("^top %s ", TopRecords.Value.ToString());
			if (SelectAll || Columns.Count == 0)
			{
				dmp.Put("*");
			}
			for (int i = 0; i < Columns.Count && !SelectAll; i++)
			{
				if (i > 0) dmp.Put(", ");
				Columns[i].GenSql(dmp);
			}
			PutFrom(dmp);
			PutWhere(dmp);
			if (GroupBy != null && GroupBy.Count > 0)
			{
				dmp.Put("&n^group ^by ");
				for (int i = 0; i < GroupBy.Count; i++)
				{
					if (i > 0) dmp.Put(", ");
					GroupBy[i].GenSql(dmp);
				}
			}
			if (OrderBy != null && OrderBy.Count > 0)
			{
				dmp.Put("&n^order ^by ");
				for (int i = 0; i < OrderBy.Count; i++)
				{
					if (i > 0) dmp.Put(", ");
					OrderBy[i].GenSql(dmp);
				}
			}
			if (TopRecords != null && sqlite) dmp.Put("&n^limit %s", TopRecords.Value.ToString());
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			foreach (var c in Columns) yield return c;
			foreach (var x in base.GetChildren()) yield return x;
			if (GroupBy != null) foreach (var g in GroupBy) yield return g;
			if (OrderBy != null) foreach (var o in OrderBy) yield return o;
		}
	}

	public class DmlfInsertSelect : DmlfBase
	{
		public NameWithSchema TargetTable { get; set; }
		public List<string> TargetColumns { get; set; } = new List<string>();
		public DmlfSelect Select { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("^insert ^into %f (%,i)&n", TargetTable, TargetColumns);
			Select.GenSql(dmp);
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Select;
		}
	}

	public class DmlfUpdate : DmlfCommandBase
	{
		public DmlfSource UpdateTarget { get; set; }
		public List<DmlfUpdateField> Columns { get; set; } = new List<DmlfUpdateField>();

		public override void GenSql(ISqlDumper dmp)
		{
			bool joined = From.Count > 1 || From.Any(x => x.Relations.Count > 0);
			bool sqlite = IsSqlite(dmp);
			var target = UpdateTarget ?? From.FirstOrDefault()?.Source;
			dmp.Put("^update ");
			if (sqlite || (!joined && target.Alias == null))
			{
				// UPDATE t [AS alias] SET ... [FROM joined sources] WHERE ...
				dmp.Put("%f", target.TableOrView);
				if (target.Alias != null) dmp.Put(" ^as %i", target.Alias);
				PutSet(dmp);
				if (joined)
				{
					// SQLite (3.33+) joins further tables through FROM; the join conditions move to WHERE
					var others = new List<DmlfSource>();
					var conds = new List<DmlfConditionBase>();
					foreach (var item in From)
					{
						if (item.Source != null && item.Source != target) others.Add(item.Source);
						foreach (var rel in item.Relations)
						{
							others.Add(rel.Reference);
							conds.AddRange(rel.Conditions);
						}
					}
					dmp.Put("&n^from ");
					for (int i = 0; i < others.Count; i++)
					{
						if (i > 0) dmp.Put(", ");
						others[i].GenSql(dmp);
					}
					var all = new DmlfAndCondition();
					all.Conditions.AddRange(conds);
					if (Where?.Condition != null) all.Conditions.Add(Where.Condition);
					dmp.Put("&n^where ");
					all.GenSql(dmp);
				}
				else
				{
					PutWhere(dmp);
				}
			}
			else
			{
				// T-SQL: UPDATE alias SET ... FROM table alias JOIN ... WHERE ...
				target.GenSqlRef(dmp);
				PutSet(dmp);
				PutFrom(dmp, target);
				PutWhere(dmp);
			}
		}

		void PutSet(ISqlDumper dmp)
		{
			dmp.Put("&n^set ");
			for (int i = 0; i < Columns.Count; i++)
			{
				if (i > 0) dmp.Put(", ");
				Columns[i].GenSql(dmp);
			}
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			foreach (var c in Columns) yield return c;
			foreach (var x in base.GetChildren()) yield return x;
		}
	}

	public class DmlfDelete : DmlfCommandBase
	{
		public DmlfSource DeleteTarget { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			bool joined = From.Count > 1 || From.Any(x => x.Relations.Count > 0);
			var target = DeleteTarget ?? From.FirstOrDefault()?.Source;
			if (IsSqlite(dmp) || (!joined && target.Alias == null))
			{
				dmp.Put("^delete ^from %f", target.TableOrView);
				if (target.Alias != null) dmp.Put(" ^as %i", target.Alias);
				PutWhere(dmp);
			}
			else
			{
				dmp.Put("^delete ");
				target.GenSqlRef(dmp);
				PutFrom(dmp, target);
				PutWhere(dmp);
			}
		}
	}
}
