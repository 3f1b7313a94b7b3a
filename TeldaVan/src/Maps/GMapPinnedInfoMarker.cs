using System.Collections.Generic;
using System.Windows;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using TeldaVan.Core.Maps;

namespace TeldaVan.Maps
{
    /// <summary>
    /// An info popup pinned to the map by a click; it stays until closed (MapPinnedPopupControl).
    /// </summary>
    public class GMapPinnedInfoMarker : GMapMarker
    {
        public GMapPinnedInfoMarker(PointLatLng position, List<GeoInfoValue> info)
            : base(position)
        {
            Info = GeoInfoValue.GetFilteredList(info);
            Offset = new Point(10, 10);
            ZIndex = 9;
            Shape = new MapPinnedPopupControl(this);
        }

        public List<GeoInfoValue> Info { get; private set; }

        /// <summary>
        /// Takes the popup off the map that shows it.
        /// </summary>
        public void Close()
        {
            var map = Map as GMapControlEx;
            if (map != null)
            {
                map.RemovePinnedMarker(this);
                map.ForceUpdateOverlays();
            }
        }
    }
}
