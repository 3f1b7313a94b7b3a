// Stand-in for DbShell's DML framework sources: tables/views/subqueries in FROM, joins, column references and result columns.
using System;
using System.Collections.Generic;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.DmlFramework
{
	public enum DmlfJoinType
	{
		Inner,
		Left,
		Right,
		Full,
	}

	/// <summary>A table or view (optionally on a linked server), a subselect or a raw subquery text, with an alias.</summary>
	public class DmlfSource : DmlfBase
	{
		public NameWithSchema TableOrView { get; set; }
		public string Alias { get; set; }
		public DmlfSelect SubQuery { get; set; }
		public string SubQueryString { get; set; }
		public LinkedDatabaseInfo LinkedInfo { get; set; }
		/// <summary>Reads without shared locks (SQL Server table hint).</summary>
		public bool WithNoLock { get; set; }

		/// <summary>The base table of a data grid's query, which correlated subqueries refer to.</summary>
		public static readonly DmlfSource BaseTable = new DmlfSource { Alias = "basetbl" };

		/// <summary>Writes "server.db." for a linked server, "db." for an explicit database, nothing otherwise.</summary>
		internal static void PutLinkedPrefix(ISqlDumper dmp, LinkedDatabaseInfo linked)
		{
			if (linked != null && linked.IsLinkedServer)
			{
				dmp.Put("%i.%i.", linked.LinkedServerName, linked.LinkedDatabaseName ?? "");
			}
			else if (linked != null && linked.IsExplicitDatabase)
			{
				dmp.Put("%i.", linked.ExplicitDatabaseName);
			}
		}

		void PutTableName(ISqlDumper dmp)
		{
			PutLinkedPrefix(dmp, LinkedInfo);
			dmp.Put("%f", TableOrView);
		}

		/// <summary>Writes the source as it stands in FROM.</summary>
		public override void GenSql(ISqlDumper dmp)
		{
			if (SubQuery != null)
			{
				dmp.Put("(");
				SubQuery.GenSql(dmp);
				dmp.Put(")");
			}
			else if (SubQueryString != null)
			{
				dmp.Put("(&n");
				dmp.WriteRaw(SubQueryString);
				dmp.Put("&n)");
			}
			else
			{
				PutTableName(dmp);
			}
			if (Alias != null) dmp.Put(" %i", Alias);
			if (WithNoLock && SubQuery == null && SubQueryString == null) dmp.Put(" ^with (^nolock)");
		}

		/// <summary>Writes the qualifier that column references use: the alias, else the table name.</summary>
		public void GenSqlRef(ISqlDumper dmp)
		{
			if (Alias != null) dmp.Put("%i", Alias);
			else PutTableName(dmp);
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			if (SubQuery != null) yield return SubQuery;
		}
	}

	public class DmlfColumnRef : DmlfBase
	{
		public string ColumnName { get; set; }
		public DmlfSource Source { get; set; }

		/// <summary>The column of the base table (alias basetbl) of a data grid's query.</summary>
		public static DmlfColumnRef GetBaseColumn(string columnName)
		{
			return new DmlfColumnRef { ColumnName = columnName, Source = DmlfSource.BaseTable };
		}

		public override void GenSql(ISqlDumper dmp)
		{
			if (Source != null && (Source.Alias != null || Source.TableOrView != null))
			{
				Source.GenSqlRef(dmp);
				dmp.Put(".");
			}
			dmp.Put("%i", ColumnName);
		}
	}

	public class DmlfRelation : DmlfBase
	{
		public DmlfSource Reference { get; set; }
		public DmlfJoinType JoinType { get; set; }
		public List<DmlfConditionBase> Conditions { get; private set; } = new List<DmlfConditionBase>();

		public override void GenSql(ISqlDumper dmp)
		{
			switch (JoinType)
			{
				case DmlfJoinType.Inner: dmp.Put("&n^inner ^join "); break;
				case DmlfJoinType.Left: dmp.Put("&n^left ^join "); break;
				case DmlfJoinType.Right: dmp.Put("&n^right ^join "); break;
				case DmlfJoinType.Full: dmp.Put("&n^full ^outer ^join "); break;
			}
			Reference.GenSql(dmp);
			dmp.Put(" ^on ");
			if (Conditions.Count == 0) dmp.Put("1=1");
			for (int i = 0; i < Conditions.Count; i++)
			{
				if (i > 0) dmp.Put(" ^and ");
				Conditions[i].GenSql(dmp);
			}
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Reference;
			foreach (var c in Conditions) yield return c;
		}
	}

	/// <summary>One item of FROM: a source with the sources joined to it.</summary>
	public class DmlfFromItem : DmlfBase
	{
		public DmlfSource Source { get; set; }
		public List<DmlfRelation> Relations { get; private set; } = new List<DmlfRelation>();

		public override void GenSql(ISqlDumper dmp)
		{
			Source.GenSql(dmp);
			foreach (var rel in Relations) rel.GenSql(dmp);
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Source;
			foreach (var r in Relations) yield return r;
		}
	}

	public class DmlfResultField : DmlfBase
	{
		public DmlfExpression Expr { get; set; }
		public string Alias { get; set; }

		public static DmlfResultField BuildFromColumn(string columnName, DmlfSource source = null)
		{
			return new DmlfResultField
			{
				Expr = new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = columnName, Source = source } },
			};
		}

		public override void GenSql(ISqlDumper dmp)
		{
			Expr.GenSql(dmp);
			if (Alias != null) dmp.Put(" ^as %i", Alias);
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Expr;
		}
	}

	public class DmlfWhere : DmlfBase
	{
		public DmlfConditionBase Condition { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			Condition.GenSql(dmp);
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Condition;
		}
	}

	public enum DmlfSortOrderType
	{
		Ascending,
		Descending,
		Desc = Descending,
	}

	public class DmlfSortOrderItem : DmlfBase
	{
		public DmlfExpression Expr { get; set; }
		public DmlfSortOrderType OrderType { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			Expr.GenSql(dmp);
			dmp.Put(OrderType == DmlfSortOrderType.Descending ? " ^desc" : " ^asc");
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Expr;
		}
	}

	public class DmlfSortOrderCollection : List<DmlfSortOrderItem>
	{
	}

	public class DmlfGroupByItem : DmlfBase
	{
		public DmlfExpression Expr { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			Expr.GenSql(dmp);
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Expr;
		}
	}

	public class DmlfGroupByCollection : List<DmlfGroupByItem>
	{
	}

	public class DmlfUpdateField : DmlfBase
	{
		public string TargetColumn { get; set; }
		public DmlfExpression Expr { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("%i = ", TargetColumn);
			Expr.GenSql(dmp);
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Expr;
		}
	}
}
