// Stand-in for DbShell's related-data-sync SQL model of one target: its source join, the row set it is filled from and its INSERT/UPDATE/DELETE statements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Utility;

namespace DbShell.RelatedDataSync.SqlModel
{
	/// <summary>A column of the target with its value in the target's row set (columns of the row set are named by the target columns).</summary>
	internal class TargetColumnSqlModel
	{
		public string Name;
		public DmlfExpression Expr;
		public bool IsKey, IsRestriction, IsUpdateRestriction, IsDeleteRestriction, Insert, Update, Compare;
		public string CompareSelectorFunction;
	}

	public class TargetEntitySqlModel
	{
		DataSyncSqlModel _model;
		internal List<TargetColumnSqlModel> Columns = new List<TargetColumnSqlModel>();
		/// <summary>Row set of the target: the join of the sources (srcq) with the referenced targets joined to it.</summary>
		internal DmlfSelect SourceSelect;
		internal string RowsTable;
		internal List<TargetReference> References = new List<TargetReference>();

		internal DataSyncSqlModel Model => _model;
		public Target Dbsh { get; private set; }
		public SourceJoinSqlModel SourceJoinModel { get; } = new SourceJoinSqlModel();
		public bool RequiresGrouping { get; private set; }
		public List<SourceColumnSqlModel> RequiredSourceColumns { get; } = new List<SourceColumnSqlModel>();

		internal TargetEntitySqlModel(DataSyncSqlModel model, Target dbsh, int index)
		{
			_model = model;
			Dbsh = dbsh;
			RowsTable = (model.IsSqlite ? "temp_sync_" : "#sync_") + index;
			References = model.Sync.TargetReferences.Where(r => model.MatchesTarget(dbsh, r.Source)).ToList();

			// aliases the row set needs: own columns, filters, and the keys of the referenced targets
			var aliases = new List<string>();
			foreach (var col in dbsh.Columns)
				aliases.AddRange(GetUsedAliases(col));
			foreach (var flt in dbsh.AdditionalFilters)
				aliases.Add(flt.Column);
			foreach (var r in References)
			{
				var rt = model.FindTarget(r.Target);
				if (rt != null)
					foreach (var kc in rt.Columns.Where(c => c.IsKey))
						aliases.AddRange(GetUsedAliases(kc));
			}
			aliases = aliases.Where(a => !String.IsNullOrEmpty(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

			BuildSourceJoin(aliases);
			BuildColumns();
			BuildSelect();
		}

		IEnumerable<string> GetUsedAliases(TargetColumn col)
		{
			switch (col.ValueType)
			{
				case TargetColumnValueType.Column:
					return new[] { col.Name };
				case TargetColumnValueType.Source:
					return new[] { col.Source };
				case TargetColumnValueType.Expresion:
					if (String.IsNullOrEmpty(col.Expression))
						return new string[0];
					return _model.AllSourceAliases.Where(a => Regex.IsMatch(col.Expression, @"(\[" + Regex.Escape(a) + @"\])|(\b" + Regex.Escape(a) + @"\b)", RegexOptions.IgnoreCase));
			}
			return new string[0];
		}

		void BuildSourceJoin(List<string> aliases)
		{
			var primary = _model.SourceEntities.FirstOrDefault(s => Dbsh.PrimarySource != null && String.Equals(s.Dbsh.Alias, Dbsh.PrimarySource, StringComparison.OrdinalIgnoreCase));
			SourceJoinModel.PrimarySource = primary;
			var used = new List<SourceEntitySqlModel>();
			if (primary != null)
				used.Add(primary);
			if (!_model.Sync.IsFlatSync || primary == null)
			{
				foreach (var src in _model.SourceEntities)
				{
					if (!used.Contains(src) && aliases.Any(a => src.Columns.ContainsKey(a)))
						used.Add(src);
				}
			}
			SourceJoinModel.Sources.AddRange(used);
			var keyAliases = new HashSet<string>(Dbsh.Columns.Where(c => c.IsKey).SelectMany(GetUsedAliases), StringComparer.OrdinalIgnoreCase);
			foreach (var r in References)
			{
				var rt = _model.FindTarget(r.Target);
				if (rt != null)
					foreach (var a in rt.Columns.Where(c => c.IsKey).SelectMany(GetUsedAliases))
						keyAliases.Add(a);
			}

			foreach (var alias in aliases)
			{
				var col = new SourceColumnSqlModel { Alias = alias };
				col.Entities.AddRange(used.Where(s => s.Columns.ContainsKey(alias)));
				if (col.Entities.Count > 0)
					RequiredSourceColumns.Add(col);
			}

			if (used.Count == 0)
				return;
			var join = new DmlfFromItem { Source = used[0].CreateRef() };
			for (int i = 1; i < used.Count; i++)
			{
				var prev = used.Take(i).ToList();
				var common = used[i].Columns.Keys.Where(a => prev.Any(p => p.Columns.ContainsKey(a))).ToList();
				if (common.Any(keyAliases.Contains))
					common = common.Where(keyAliases.Contains).ToList();
				var rel = new DmlfRelation { Reference = used[i].CreateRef(), JoinType = primary != null ? DmlfJoinType.Left : DmlfJoinType.Full };
				foreach (var a in common)
				{
					var left = new SourceColumnSqlModel { Alias = a };
					left.Entities.AddRange(prev.Where(p => p.Columns.ContainsKey(a)));
					rel.Conditions.Add(new DmlfEqualCondition
					{
						LeftExpr = new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = used[i].Columns[a], Source = new DmlfSource { Alias = used[i].SqlAlias } } },
						RightExpr = left.CreateExpression(),
					});
				}
				join.Relations.Add(rel);
			}
			SourceJoinModel.SourceToRefsJoin = join;
		}

		DmlfExpression AliasExpr(string alias)
		{
			return new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = alias, Source = new DmlfSource { Alias = "srcq" } } };
		}

		/// <summary>Value of a target column in the row set scope.</summary>
		internal DmlfExpression ValueExpr(TargetColumn col)
		{
			switch (col.ValueType)
			{
				case TargetColumnValueType.Column:
					return RequiredSourceColumns.Any(x => String.Equals(x.Alias, col.Name, StringComparison.OrdinalIgnoreCase)) ? AliasExpr(col.Name) : new DmlfSqlValueExpression { Value = "NULL" };
				case TargetColumnValueType.Source:
					return RequiredSourceColumns.Any(x => String.Equals(x.Alias, col.Source, StringComparison.OrdinalIgnoreCase)) ? AliasExpr(col.Source) : new DmlfSqlValueExpression { Value = "NULL" };
				case TargetColumnValueType.Expresion:
					return new DmlfSqlValueExpression { Value = String.IsNullOrWhiteSpace(col.Expression) ? "NULL" : "(" + col.Expression + ")" };
				case TargetColumnValueType.Value:
					return new DmlfLiteralExpression { Value = col.Value };
				case TargetColumnValueType.Template:
					return new DmlfLiteralExpression { Value = _model.Context != null && col.Template != null ? _model.Context.Replace(col.Template) : col.Template };
				case TargetColumnValueType.SpecialValue:
					return new DmlfSqlValueExpression { Value = _model.GetSpecialValueSql(col.SpecialValue) };
			}
			return new DmlfSqlValueExpression { Value = "NULL" };
		}

		void BuildColumns()
		{
			foreach (var col in Dbsh.Columns)
			{
				Columns.Add(new TargetColumnSqlModel
				{
					Name = col.Name,
					Expr = ValueExpr(col),
					IsKey = col.IsKey,
					IsRestriction = col.IsRestriction,
					IsUpdateRestriction = col.IsUpdateRestriction,
					IsDeleteRestriction = col.IsDeleteRestriction,
					Insert = col.Insert || col.IsKey || col.IsRestriction,
					Update = col.Update && !col.IsKey,
					Compare = col.Compare && !col.IsKey,
					CompareSelectorFunction = col.CompareSelectorFunction,
				});
			}
		}

		void BuildSelect()
		{
			var srcq = new DmlfSelect();
			srcq.From.Add(SourceJoinModel.SourceToRefsJoin);
			foreach (var col in RequiredSourceColumns)
				srcq.Columns.Add(new DmlfResultField { Expr = col.CreateExpression(), Alias = col.Alias });
			if (srcq.Columns.Count == 0)
				srcq.Columns.Add(new DmlfResultField { Expr = new DmlfSqlValueExpression { Value = "1" }, Alias = "__one" });
			foreach (var src in SourceJoinModel.Sources)
			{
				// a source left-joined to the primary one is filtered in its join, so the primary rows without a match stay
				var leftJoin = SourceJoinModel.SourceToRefsJoin.Relations.FirstOrDefault(r => r.JoinType == DmlfJoinType.Left && r.Reference.Alias == src.SqlAlias);
				foreach (var sc in src.Dbsh.Columns.Where(c => !String.IsNullOrWhiteSpace(c.Filter)))
				{
					var cond = FilterParserTool.ParseFilterExpression(sc.FilterType, new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = sc.Name, Source = new DmlfSource { Alias = src.SqlAlias } } }, sc.Filter);
					if (cond != null && leftJoin != null)
						leftJoin.Conditions.Add(cond);
					else if (cond != null)
						srcq.AddAndCondition(cond);
				}
			}
			foreach (var flt in Dbsh.AdditionalFilters)
			{
				var col = RequiredSourceColumns.FirstOrDefault(x => String.Equals(x.Alias, flt.Column, StringComparison.OrdinalIgnoreCase));
				if (col == null)
					continue;
				var cond = FilterParserTool.ParseFilterExpression(flt.FilterType, col.CreateExpression(), flt.Filter);
				if (cond != null)
					srcq.AddAndCondition(cond);
			}

			var sel = new DmlfSelect();
			var from = new DmlfFromItem { Source = new DmlfSource { SubQuery = srcq, Alias = "srcq" } };
			sel.From.Add(from);
			int refIndex = 0;
			foreach (var r in References)
			{
				var rt = _model.FindTarget(r.Target);
				if (rt == null)
					continue;
				string refAlias = "ref_" + (++refIndex);
				var rel = new DmlfRelation { JoinType = DmlfJoinType.Left, Reference = _model.CreateTargetSource(rt, refAlias) };
				foreach (var kc in rt.Columns.Where(c => c.IsKey))
				{
					rel.Conditions.Add(new DmlfEqualCondition
					{
						LeftExpr = new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = kc.Name, Source = new DmlfSource { Alias = refAlias } } },
						RightExpr = ValueExpr(kc),
					});
				}
				string live = rt.LifetimeHandler?.GetLiveCondition(_model, refAlias);
				if (live != null)
					rel.Conditions.Add(new DmlfLiteralCondition(live));
				foreach (var rc in r.Columns)
				{
					Columns.RemoveAll(c => String.Equals(c.Name, rc.BaseName, StringComparison.OrdinalIgnoreCase));
					Columns.Add(new TargetColumnSqlModel
					{
						Name = rc.BaseName,
						Expr = new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = rc.RefName, Source = new DmlfSource { Alias = refAlias } } },
						IsKey = r.IsKey,
						IsRestriction = r.IsRestriction,
						Insert = r.Insert || r.IsKey || r.IsRestriction,
						Update = r.Update && !r.IsKey,
						Compare = r.Compare && !r.IsKey,
					});
				}
				from.Relations.Add(rel);
			}
			foreach (var col in Columns)
				sel.Columns.Add(new DmlfResultField { Expr = col.Expr, Alias = col.Name });

			switch (Dbsh.GroupMode)
			{
				case TargetGroupMode.Group:
					RequiresGrouping = true;
					break;
				case TargetGroupMode.AutoDetect:
					// source rows can repeat in the row set when the target takes only part of the columns of its sources
					RequiresGrouping = SourceJoinModel.Sources.Any(s => s.Columns.Count == 0 || s.Columns.Keys.Any(a => !RequiredSourceColumns.Any(x => String.Equals(x.Alias, a, StringComparison.OrdinalIgnoreCase))));
					break;
			}
			SourceSelect = sel;
		}

		// ---- statements; the lifetime handlers combine them ----

		internal bool HasKey
		{
			get { return Columns.Any(c => c.IsKey); }
		}

		string KeyMatch(ISqlDumper dmp)
		{
			return String.Join(" AND ", Columns.Where(c => c.IsKey).Select(c => Fmt(dmp, "%i.%i = %i.%i", "tgt", c.Name, "src", c.Name)));
		}

		string Fmt(ISqlDumper dmp, string format, params object[] args)
		{
			return SqlDumper.Format(dmp.Factory, format, args);
		}

		string Restrictions(ISqlDumper dmp, Func<TargetColumnSqlModel, bool> filter, bool inSubquery)
		{
			var res = new List<string>();
			foreach (var c in Columns.Where(c => c.IsRestriction || filter(c)))
			{
				if (inSubquery)
					res.Add(Fmt(dmp, "%i.%i ^in (^select %i.%i ^from %i %i)", "tgt", c.Name, "src", c.Name, RowsTable, "src"));
				else
					res.Add(Fmt(dmp, "%i.%i = %i.%i", "tgt", c.Name, "src", c.Name));
			}
			return res.Count == 0 ? null : String.Join(" AND ", res);
		}

		static string And(params string[] conds)
		{
			var lst = conds.Where(c => !String.IsNullOrEmpty(c)).ToList();
			return lst.Count == 0 ? "1=1" : String.Join(" AND ", lst);
		}

		string Differs(ISqlDumper dmp, IEnumerable<TargetColumnSqlModel> cols)
		{
			var res = new List<string>();
			foreach (var c in cols)
			{
				string t = Fmt(dmp, "%i.%i", "tgt", c.Name), s = Fmt(dmp, "%i.%i", "src", c.Name);
				if (!String.IsNullOrEmpty(c.CompareSelectorFunction))
				{
					t = c.CompareSelectorFunction + "(" + t + ")";
					s = c.CompareSelectorFunction + "(" + s + ")";
				}
				res.Add($"NOT ({t} = {s} OR ({t} IS NULL AND {s} IS NULL))");
			}
			return res.Count == 0 ? null : "(" + String.Join(" OR ", res) + ")";
		}

		IEnumerable<TargetColumnSqlModel> CompareColumns
		{
			get
			{
				var cmp = Columns.Where(c => c.Compare).ToList();
				return cmp.Count > 0 ? cmp : Columns.Where(c => c.Update).ToList();
			}
		}

		/// <summary>The row set query; SELECT DISTINCT when the target requires grouping.</summary>
		internal void PutRowSet(ISqlDumper dmp)
		{
			dmp.Put(RequiresGrouping ? "^select ^distinct " : "^select ");
			for (int i = 0; i < SourceSelect.Columns.Count; i++)
			{
				if (i > 0)
					dmp.Put(", ");
				SourceSelect.Columns[i].GenSql(dmp);
			}
			dmp.Put("&n^from ");
			SourceSelect.From[0].GenSql(dmp);
		}

		/// <summary>Fills the temporary row set table of this target.</summary>
		internal void PutFillRows(ISqlDumper dmp)
		{
			if (_model.IsSqlite)
			{
				dmp.Put("^create ^temp ^table %i ^as&n", RowsTable);
				PutRowSet(dmp);
				dmp.Put(";&n");
				return;
			}
			dmp.Put("^select * ^into %i ^from (&n&>", RowsTable);
			PutRowSet(dmp);
			dmp.Put("&<&n) %i;&n", "rowset");
		}

		internal void PutDropRows(ISqlDumper dmp)
		{
			dmp.Put("^drop ^table %i;&n", RowsTable);
		}

		/// <summary>INSERT of the rows whose key is not in the target (among the rows matching matchCondition).</summary>
		internal void PutInsert(ISqlDumper dmp, string matchCondition, string extraColumn = null, string extraValue = null)
		{
			var cols = Columns.Where(c => c.Insert).ToList();
			if (cols.Count == 0 && extraColumn == null)
				return;
			_model.PutOperationStart(dmp);
			dmp.Put("^insert ^into ");
			_model.PutTargetName(dmp, Dbsh);
			dmp.Put(" (%,i", cols.Select(c => c.Name).ToList());
			if (extraColumn != null)
				dmp.Put("%s%i", cols.Count > 0 ? ", " : "", extraColumn);
			dmp.Put(")&n^select %,s", cols.Select(c => Fmt(dmp, "%i.%i", "src", c.Name)).ToList());
			if (extraColumn != null)
				dmp.Put("%s%s", cols.Count > 0 ? ", " : "", extraValue);
			dmp.Put(" ^from %i %i&n^where ^not ^exists (^select * ^from ", RowsTable, "src");
			_model.PutTargetName(dmp, Dbsh);
			dmp.Put(" %i ^where %s);&n", "tgt", And(KeyMatch(dmp), matchCondition));
			_model.PutLog(dmp, "INSERT", this);
		}

		/// <summary>UPDATE of the matched rows whose compared columns differ; setOverride replaces the SET list.</summary>
		internal void PutUpdate(ISqlDumper dmp, string matchCondition, string setOverride = null, bool onlyChanged = true, string operation = "UPDATE")
		{
			var cols = Columns.Where(c => c.Update).ToList();
			if (cols.Count == 0 && setOverride == null)
				return;
			string differs = onlyChanged ? Differs(dmp, CompareColumns) : null;
			if (onlyChanged && differs == null)
				return;
			_model.PutOperationStart(dmp);
			dmp.Put("^update %i ^set %s&n^from ", "tgt", setOverride ?? String.Join(", ", cols.Select(c => Fmt(dmp, "%i = %i.%i", c.Name, "src", c.Name))));
			_model.PutTargetName(dmp, Dbsh);
			dmp.Put(" %i ^inner ^join %i %i ^on %s&n", "tgt", RowsTable, "src", KeyMatch(dmp));
			dmp.Put("^where %s;&n", And(differs, Restrictions(dmp, c => c.IsUpdateRestriction, false), matchCondition));
			_model.PutLog(dmp, operation, this);
		}

		/// <summary>Rows of the target (matching matchCondition, inside the restrictions) whose key is not in the source: deleted, or updated by setClause.</summary>
		internal void PutMissing(ISqlDumper dmp, string matchCondition, string setClause)
		{
			_model.PutOperationStart(dmp);
			if (setClause == null)
				dmp.Put("^delete %i ^from ", "tgt");
			else
				dmp.Put("^update %i ^set %s ^from ", "tgt", setClause);
			_model.PutTargetName(dmp, Dbsh);
			dmp.Put(" %i&n^where ^not ^exists (^select * ^from %i %i ^where %s)", "tgt", RowsTable, "src", KeyMatch(dmp));
			dmp.Put(" ^and %s;&n", And(Restrictions(dmp, c => c.IsDeleteRestriction, true), matchCondition));
			_model.PutLog(dmp, setClause == null ? "DELETE" : "MARK DELETE", this);
		}

		public override string ToString()
		{
			return Dbsh.UniqueName;
		}
	}
}
