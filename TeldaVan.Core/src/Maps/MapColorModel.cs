/*
 * A colour value for a map layer's style item, passing layer, style item, title and default
 * straight to its base.
 */
namespace TeldaVan.Core.Maps
{
    public class MapColorModel : MapValueModelBase
    {
        public MapColorModel(MapLayer layer, MapStyleItemModel styleItem, string title, string defaultValue)
            : base(layer, styleItem, title, defaultValue)
        {
        }
    }
}
