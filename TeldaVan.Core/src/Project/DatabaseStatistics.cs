/*
 * Holds table-size statistics for a database and reports whether another snapshot differs from it.
 * A null snapshot always counts as different.
 */
using DbShell.Driver.Common.Statistics;

namespace TeldaVan.Core.Project
{
	public class DatabaseStatistics
	{
		public TableSizes TablesSizes = new TableSizes();
		public bool HasDifferences(DatabaseStatistics stats)
		{
			if (stats == null)
				return true;
			return TablesSizes.HasDifferences(stats.TablesSizes);
		}
	}
}
