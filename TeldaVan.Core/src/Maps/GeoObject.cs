/*
 * Represents one map shape (a set of points, a line string or a polygon) with its styling,
 * serializable through XmlElem attributes. Raw color names fall back to per-type defaults, are
 * parsed with the WPF color converter and exposed as brushes or #RRGGBB strings, and the line
 * style string becomes a dash array. Lines derives segments from Points and caches them.
 * CollectTexts groups points by their label text and places one GeoText per group, using
 * PositionText to pick a vertex average or the halfway point along the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.Utility;
using System.Windows.Media;
using System.Globalization;

namespace TeldaVan.Core.Maps
{
    public class GeoObject
    {
        public GeoObject()
        {
            Points = new List<GeoPoint>();
            MarkerSize = 5;
            LineWidth = 1;
            Marker = MarkerType.Square;
            LineStyle = "";
        }

        public string Name { get; set; }

        [XmlElem]
        public string Foreground { get; set; }

        [XmlElem]
        public string Background { get; set; }

        [XmlElem]
        public string Identifier { get; set; }

        [XmlElem]
        public string Highlight { get; set; }

        /// <summary>
        /// Foreground when set, otherwise a name chosen by GeoType: Green for polygons, Black for
        /// points, Blue for the rest.
        /// </summary>
        public string RealForeground
        {
            get
            {
                if (Foreground != null)
                    return Foreground;
                switch (GeoType)
                {
                    case GeoObjectType.Polygon:
                        return "Green";
                    case GeoObjectType.Points:
                        return "Black";
                    case GeoObjectType.Linestring:
                        return "Blue";
                    default:
                        return "Blue";
                }
            }
        }

        /// <summary>
        /// Background when set, otherwise Red for points and Blue for every other type.
        /// </summary>
        public string RealBackground
        {
            get
            {
                if (Background != null)
                    return Background;
                switch (GeoType)
                {
                    case GeoObjectType.Points:
                        return "Red";
                    default:
                        return "Blue";
                }
            }
        }

        /// <summary>
        /// Brush for RealBackground; the type-based brushes are used only when that name cannot be
        /// parsed as a color. Clone gives a modifiable copy instead of the shared frozen system
        /// brush.
        /// </summary>
        public Brush BackgroundBrush
        {
            get
            {
                var color = ParseColor(RealBackground);
                if (color != null)
                    return new SolidColorBrush(color.Value);
                switch (GeoType)
                {
                    case GeoObjectType.Points:
                        return Brushes.Red.Clone();
                    case GeoObjectType.Polygon:
                        return Brushes.Blue.Clone();
                    default:
                        return Brushes.Black.Clone();
                }
            }
        }

        /// <summary>
        /// Same scheme as BackgroundBrush, applied to RealForeground.
        /// </summary>
        public Brush ForegroundBrush
        {
            get
            {
                var color = ParseColor(RealForeground);
                if (color != null)
                    return new SolidColorBrush(color.Value);
                switch (GeoType)
                {
                    case GeoObjectType.Polygon:
                        return Brushes.Green.Clone();
                    case GeoObjectType.Points:
                        return Brushes.Black.Clone();
                    case GeoObjectType.Linestring:
                        return Brushes.Blue.Clone();
                    default:
                        return Brushes.Black.Clone();
                }
            }
        }

        /// <summary>
        /// Returns the color as #RRGGBB without alpha, e.g. "Red" gives "#FF0000"; a name the
        /// converter rejects gives "#000000".
        /// </summary>
        public static string GetRgbColor(string colorName)
        {
            var color = ParseColor(colorName);
            return color == null ? "#000000" : "#" + color.Value.R.ToString("X2") + color.Value.G.ToString("X2") + color.Value.B.ToString("X2");
        }

        /// <summary>
        /// Returns null when the converter throws FormatException; other exceptions pass through.
        /// </summary>
        private static Color? ParseColor(string colorName)
        {
            try
            {
                return ColorConverter.ConvertFromString(colorName) as Color?;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public string RealForegroundRgb
        {
            get
            {
                return GetRgbColor(RealForeground);
            }
        }

        public string RealBackgroundRgb
        {
            get
            {
                return GetRgbColor(RealBackground);
            }
        }


        [XmlElem]
        public GeoObjectType GeoType { get; set; }

        [XmlElem]
        public MarkerType Marker { get; set; }

        [XmlElem]
        public string LineStyle { get; set; }

        [XmlCollection(typeof(GeoPoint))]
        public List<GeoPoint> Points { get; private set; }

        [XmlElem]
        public double MarkerSize { get; set; }

        [XmlElem]
        public double LineWidth { get; set; }


        /// <summary>
        /// Copies every styling property and, if asked, the points through
        /// GeoPoint.CloneForStyling. The cached Lines, LineKey and PointsKey are not copied, so the
        /// clone rebuilds its lines on first use.
        /// </summary>
        public GeoObject CloneForStyling(bool clonePoints = true)
        {
            var ret = new GeoObject
            {
                Name = Name,
                Foreground = Foreground,
                Background = Background,
                Identifier = Identifier,
                Highlight = Highlight,
                GeoType = GeoType,
                Marker = Marker,
                LineStyle = LineStyle,
                MarkerSize = MarkerSize,
                LineWidth = LineWidth
            };
            if (clonePoints)
            {
                foreach (var p in Points)
                    ret.Points.Add(p.CloneForStyling());
            }
            return ret;
        }

        /// <summary>
        /// Null means a solid line. Named styles are matched case-insensitively; any other value is
        /// read as comma-separated numbers in invariant culture, skipping parts that do not parse,
        /// so "4, x, 2" gives {4, 2} and a string with no numbers gives null.
        /// </summary>
        public DoubleCollection LineDashArray
        {
            get
            {
                if (String.IsNullOrEmpty(LineStyle))
                    return null;
                switch (LineStyle.ToLower())
                {
                    case "solid":
                        return null;
                    case "dash":
                        return new DoubleCollection(new double[] { 3, 3 });
                    case "dot":
                        return new DoubleCollection(new double[] { 1, 1 });
                    case "dashdot":
                        return new DoubleCollection(new double[] { 3, 1, 1, 1 });
                    default:
                        var values = new List<double>();
                        var parts = LineStyle.Split(',');
                        for (int i = 0; i < parts.Length; i++)
                        {
                            double d;
                            if (Double.TryParse(parts[i], NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                            {
                                values.Add(d);
                            }
                        }
                        if (!values.Any())
                            return null;
                        return new DoubleCollection(values);
                }
            }
        }

        public string LineKey;
        public string PointsKey;

        /// <summary>
        /// Cache for Lines, filled on first read and never rebuilt, so changes to the points or
        /// type made afterwards are not reflected.
        /// </summary>
        List<GeoLine> _lines;
        /// <summary>
        /// Consecutive point pairs become segments for line strings and polygons; a polygon also
        /// gets a closing segment from last to first once it has at least three points. Points
        /// objects, and objects with fewer than two points, yield an empty list.
        /// </summary>
        List<GeoLine> GetLines()
        {
            var ret = new List<GeoLine>();
            switch (GeoType)
            {
                case GeoObjectType.Linestring:
                    for (int i = 1; i < Points.Count; i++)
                    {
                        ret.Add(new GeoLine(Points[i - 1], Points[i]));
                    }
                    break;
                case GeoObjectType.Polygon:
                    for (int i = 1; i < Points.Count; i++)
                    {
                        ret.Add(new GeoLine(Points[i - 1], Points[i]));
                    }
                    if (Points.Count >= 3)
                    {
                        ret.Add(new GeoLine(Points.Last(), Points.First()));
                    }
                    break;

            }
            return ret;
        }

        public List<GeoLine> Lines
        {
            get
            {
                if (_lines == null)
                {
                    _lines = GetLines();
                }
                return _lines;
            }
        }



        /// <summary>
        /// Returns no texts for an object without points. Point sets get one label per point with
        /// non-blank text. Other shapes get a single label when every point has the same text as
        /// the first; otherwise polygons fall back to per-point labels and line strings get one
        /// label per run of consecutive equal texts.
        /// </summary>
        public List<GeoText> CollectTexts(string labelColumn, string dateFormat, string numberFormat, string textPrefix)
        {
            var ret = new List<GeoText>();
            if (!Points.Any())
                return ret;

            if (GeoType == GeoObjectType.Points)
            {
                foreach (var p in Points)
                {
                    if (String.IsNullOrWhiteSpace(p.Text(labelColumn, dateFormat, numberFormat, textPrefix)))
                        continue;
                    ret.Add(new GeoText { Latitude = p.Latitude, Longitude = p.Longitude, Text = p.Text(labelColumn, dateFormat, numberFormat, textPrefix), RelatedObject = this, RelatedPoint = p });
                }
            }
            else
            {
                var singleLabel = Points.First().Text(labelColumn, dateFormat, numberFormat, textPrefix);
                if (Points.All(x => x.Text(labelColumn, dateFormat, numberFormat, textPrefix) == singleLabel))
                {
                    // All points sharing a blank text produce no label.
                    if (!String.IsNullOrWhiteSpace(singleLabel))
                    {
                        var text = PositionText(Points);
                        text.RelatedObject = this;
                        text.Text = singleLabel;
                        ret.Add(text);
                    }
                }
                else
                {
                    if (GeoType == GeoObjectType.Polygon)
                    {
                        foreach (var p in Points)
                        {
                            if (String.IsNullOrWhiteSpace(p.Text(labelColumn, dateFormat, numberFormat, textPrefix)))
                                continue;
                            ret.Add(new GeoText { Latitude = p.Latitude, Longitude = p.Longitude, Text = p.Text(labelColumn, dateFormat, numberFormat, textPrefix), RelatedObject = this, RelatedPoint = p });
                        }
                    }
                    else
                    {
                        // Scans runs of equal consecutive texts; e.g. texts A,A,B,B,B,A give runs
                        // 0..1, 2..4 and 5..5, each placed by PositionText over its own points, so
                        // three labels.
                        var curLabel = Points[0].Text(labelColumn, dateFormat, numberFormat, textPrefix);
                        int curIndexStart = 0;
                        int curIndexEnd = 0;
                        for (int i = 1; i < Points.Count; i++)
                        {
                            if (Points[i].Text(labelColumn, dateFormat, numberFormat, textPrefix) == curLabel)
                            {
                                curIndexEnd = i;
                            }
                            else
                            {
                                if (!String.IsNullOrWhiteSpace(curLabel))
                                {
                                    var point = PositionText(Points.GetRange(curIndexStart, curIndexEnd - curIndexStart + 1));
                                    point.Text = curLabel;
                                    point.RelatedObject = this;
                                    ret.Add(point);
                                }
                                // Starts the next run at the point whose text differs; the run
                                // just closed was emitted above unless its text was blank.
                                curIndexStart = curIndexEnd = i;
                                curLabel = Points[i].Text(labelColumn, dateFormat, numberFormat, textPrefix);
                            }
                        }
                        // The final run is never closed inside the loop, so it is emitted here.
                        if (!String.IsNullOrWhiteSpace(curLabel))
                        {
                            var point = PositionText(Points.GetRange(curIndexStart, curIndexEnd - curIndexStart + 1));
                            point.Text = curLabel;
                            point.RelatedObject = this;
                            ret.Add(point);
                        }
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// A single point is used as is. Polygons use the plain average of vertex latitudes and
        /// longitudes. Otherwise the label goes at half the total path length: segment lengths from
        /// GetDistance are summed, the segment containing the halfway mark is found, and the
        /// position is interpolated linearly in latitude and longitude within it.
        /// </summary>
        GeoText PositionText(List<GeoPoint> points)
        {
            if (points.Count == 1)
            {
                return new GeoText { Latitude = points[0].Latitude, Longitude = points[0].Longitude, RelatedPoint = points[0] };
            }
            if (GeoType == GeoObjectType.Polygon)
            {
                double lat = points.Average(x => x.Latitude);
                double lon = points.Average(x => x.Longitude);
                return new GeoText { Latitude = lat, Longitude = lon, RelatedPoint = points.FirstOrDefault() };
            }

            List<double> dists = new List<double>();
            for (int i = 1; i < points.Count; i++)
            {
                var p1 = points[i - 1];
                var p2 = points[i];
                dists.Add(p1.GetDistance(p2));
            }
            var half = dists.Sum() / 2;
            double curDist = 0;
            for (int i = 0; i < dists.Count; i++)
            {
                double nextSum = curDist + dists[i];
                // Example with points (lat 0, lon 0), (0, 1), (0, 3): lengths are about 111190 and
                // 222380, half is about 166785, the second segment matches, mult = (166785 -
                // 111190) / 222380 = 0.25, so the longitude is 1 + 0.25 * 2 = 1.5.
                if (half >= curDist && half <= nextSum)
                {
                    // A near-zero segment would make the division unstable, so its start point is
                    // used directly.
                    if (dists[i] < 0.001)
                        return new GeoText { Latitude = points[i].Latitude, Longitude = points[i].Longitude, RelatedPoint = points[i] };
                    var mult = (half - curDist) / dists[i];
                    var dlat = points[i + 1].Latitude - points[i].Latitude;
                    var dlon = points[i + 1].Longitude - points[i].Longitude;
                    return new GeoText { Latitude = points[i].Latitude + mult * dlat, Longitude = points[i].Longitude + mult * dlon, RelatedPoint = points[i] };
                }
                curDist = nextSum;
            }
            // Fallback when no segment bracketed the halfway mark.
            return new GeoText { Latitude = points[0].Latitude, Longitude = points[0].Longitude, RelatedPoint = points[0] };
        }
    }
}
