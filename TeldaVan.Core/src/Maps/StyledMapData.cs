/*
 * Holds a list of map shapes and a list of text labels; Add appends another instance's items onto
 * these, keeping their order.
 */
using System.Collections.Generic;

namespace TeldaVan.Core.Maps
{
    public class StyledMapData
    {
        public List<GeoObject> Objects = new List<GeoObject>();
        public List<GeoText> Texts = new List<GeoText>();

        public void Add(StyledMapData added)
        {
            Objects.AddRange(added.Objects);
            Texts.AddRange(added.Texts);
        }
    }
}
