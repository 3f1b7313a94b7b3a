/*
 * Builds a label marker that ignores hit tests. Every text of the list goes on its own line in one
 * TextBlock, with background, font size and colour taken from the first text. Empty or unparsable
 * colour strings fall back to white and black.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using TeldaVan.Core.Maps;

namespace TeldaVan.Maps
{
    /// <summary>
    /// The labels of one map position (GeoTextList), one line each, drawn right of the position in the
    /// first text's colours and size.
    /// </summary>
    public class GMapTextMarker : GMapMarker
    {
        public GMapTextMarker(GeoTextList texts)
            : base(new PointLatLng(texts.Latitude, texts.Longitude))
        {
            // The list must hold at least one text, since First() throws on an empty one.
            var first = texts.First();
            // With font size 12 the label starts 6 pixels right of the position and 12 pixels
            // above it.
            Offset = new Point(6, -first.FontSize);
            Shape = new Border
            {
                Background = ToBrush(first.BackgroundColor, Brushes.White),
                Padding = new Thickness(2, 0, 2, 0),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = string.Join("\n", texts.Select(x => x.Text)),
                    FontSize = first.FontSize > 0 ? first.FontSize : 10,
                    Foreground = ToBrush(first.FontColor, Brushes.Black),
                },
            };
        }

        private static Brush ToBrush(string color, Brush fallback)
        {
            try
            {
                // An empty colour gives the fallback without parsing.
                return string.IsNullOrEmpty(color) ? fallback : new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            }
            catch (System.FormatException)
            {
                return fallback;
            }
        }
    }
}
