using System;

namespace TeldaVan.Core.Maps
{
	/// <summary>
	/// Type value in Marker for AdvancedMap
	/// </summary>
	public enum AdvancedMapValueTypeEnum
	{
		/// <summary>
		/// marker has key
		/// </summary>
		Key,
		/// <summary>
		/// marker has column value which consits of multiple columns
		/// </summary>
		ColumnValue,
		ColumnsKey,
	}
}
