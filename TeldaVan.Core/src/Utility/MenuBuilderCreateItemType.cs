/*
 * UI element kinds a menu builder produces: item, ribbon, toolbar.
 */
namespace TeldaVan.Core.Utility
{
	public enum MenuBuilderCreateItemType
	{
		MenuItem, Ribbon, Toolbar
	}
}
