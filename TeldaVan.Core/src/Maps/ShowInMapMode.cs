/*
 * Shows data in a new map, new layer, or replaces one.
 */
namespace TeldaVan.Core.Maps
{
	public enum ShowInMapMode
	{
		NewMap, NewLayer, ReplaceLayer
	}
}
