using System.Collections.Generic;

namespace TeldaVan.Core.GridView
{
	/// <summary>
	/// Per-column filter expressions for a grid.
	/// </summary>
	public interface IFilterStorage
	{
		string GetFilter(string column);

		void SetFilter(string column, string value);

		bool HasFilters { get; } // get value if there is any filter

		List<string> FilteredColumns { get; }

		void ClearFilter();
	}
}
