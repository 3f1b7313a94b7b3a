/*
 * Holds one placed map label with its text, position, source object and point, and font styling;
 * GeoTextList groups labels, taking its position from the first entry and its cluster distance as
 * the smallest in the group.
 */
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.Maps
{
    public class GeoText
    {
        public string Text;
        public double Latitude;
        public double Longitude;
        public GeoObject RelatedObject;
        public GeoPoint RelatedPoint;
        public double ClusterDistance;
        public bool SelectOneValue;

        public MapStyleItemModel Origin;

        public string RealFontRgb
        {
            get
            {
                return GeoObject.GetRgbColor(FontColor);
            }
        }

        public string FontColor = "Black";
        public string BackgroundColor = "White";
        public double FontSize = 10;

    }

    public class GeoTextList : List<GeoText>
    {
        /// <summary>
        /// Min and First throw on an empty list, so these need at least one entry.
        /// </summary>
        public double ClusterDistance {get{ return this.Min(x => x.ClusterDistance); }}

        public double Latitude { get { return this.First().Latitude; } }
        public double Longitude { get { return this.First().Longitude; } }
    }
}
