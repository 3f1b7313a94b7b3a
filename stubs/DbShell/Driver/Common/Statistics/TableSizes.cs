// Stand-in for DbShell's TableSizes: row counts of a database's tables, compared between two statistics snapshots.
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.Statistics
{
	public class TableSizes
	{
		public Dictionary<NameWithSchema, int> RowCount { get; set; } = new Dictionary<NameWithSchema, int>();

		/// <summary>True when the other snapshot is missing or any table's row count differs.</summary>
		public bool HasDifferences(TableSizes other)
		{
			if (other == null || other.RowCount.Count != RowCount.Count) return true;
			return RowCount.Any(x => !other.RowCount.TryGetValue(x.Key, out int cnt) || cnt != x.Value);
		}
	}
}
