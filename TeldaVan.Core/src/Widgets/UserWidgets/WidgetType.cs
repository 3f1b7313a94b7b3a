namespace TeldaVan.Core.Widgets.UserWidgets
{
	/// <summary>
	/// User widget display kinds: a properties view, grid, or map.
	/// </summary>
	public enum WidgetType
	{
		Properties,Grid,Map
	}
}
