using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using TeldaVan.Core.Maps;

namespace TeldaVan.Maps
{
    /// <summary>
    /// The popup shown while the mouse is over a point or line of the map: the info values of what is under
    /// the cursor, one "name: value" line each.
    /// </summary>
    public class GMapInfoMarker : GMapMarker
    {
        public GMapInfoMarker(PointLatLng position, List<GeoInfoValue> info)
            : base(position)
        {
            Info = info;
            Offset = new Point(10, 10);
            ZIndex = 10;
            Shape = new Border
            {
                Background = SystemColors.InfoBrush,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 2, 4, 2),
                IsHitTestVisible = false,
                Child = new MapPopupControl { Text = GeoInfoValue.GetInfoText(GeoInfoValue.GetFilteredList(info)) },
            };
        }

        public List<GeoInfoValue> Info { get; private set; }
    }
}
