// Stand-in for DbShell's related-data-sync SQL model of sources: each source with its SQL alias, columns and the join of the sources a target reads.
using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.DmlFramework;

namespace DbShell.RelatedDataSync.SqlModel
{
	public class SourceEntitySqlModel
	{
		public Source Dbsh { get; internal set; }
		/// <summary>Alias of the source in the generated SQL (src_1, src_2 ...).</summary>
		public string SqlAlias { get; internal set; }
		/// <summary>Display name of the source (table name, query or alias).</summary>
		public string TableName { get; internal set; }
		/// <summary>Column alias (the name targets use) -> column name in the source.</summary>
		internal Dictionary<string, string> Columns { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>The source as it stands in FROM (table, subquery text or temporary table).</summary>
		internal DmlfSource Source;
		/// <summary>SQL that fills the temporary table of a materialized source, null when not materialized.</summary>
		internal string MaterializeSql;
		internal string MaterializedTable;

		internal DmlfSource CreateRef()
		{
			return new DmlfSource { TableOrView = Source.TableOrView, LinkedInfo = Source.LinkedInfo, SubQueryString = Source.SubQueryString, Alias = SqlAlias };
		}

		public override string ToString()
		{
			return TableName;
		}
	}

	/// <summary>A source column alias required by a target, with the sources providing it.</summary>
	public class SourceColumnSqlModel
	{
		public string Alias { get; internal set; }
		public List<SourceEntitySqlModel> Entities { get; } = new List<SourceEntitySqlModel>();

		/// <summary>The value in the join of the sources: the column of the only source, else COALESCE over the sources.</summary>
		internal DmlfExpression CreateExpression()
		{
			var refs = Entities.Select(e => (DmlfExpression)new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = e.Columns[Alias], Source = new DmlfSource { Alias = e.SqlAlias } } }).ToList();
			if (refs.Count == 1)
				return refs[0];
			return new DmlfFuncCallExpression("COALESCE", refs.ToArray());
		}
	}

	/// <summary>How the sources of one target are joined: the others left-joined to the primary source, or all full-outer-joined.</summary>
	public class SourceJoinSqlModel
	{
		public SourceEntitySqlModel PrimarySource { get; internal set; }
		internal List<SourceEntitySqlModel> Sources { get; } = new List<SourceEntitySqlModel>();
		public DmlfFromItem SourceToRefsJoin { get; internal set; } = new DmlfFromItem();
	}
}
