/*
 * Renders one GeoObject as a single WPF Path attached to a GMap marker at the object's first
 * point. RegenerateShape turns every point into pixels relative to that marker. It builds a
 * geometry by object type: one closed filled figure, one line per segment, or one marker per
 * point. It then sets brush, stroke, dash and opacity on the same Path. The two registers give
 * sideways shifts to shared segments and circle offsets to points at the same position; a null
 * register means no offset.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using TeldaVan.Core.Maps;

namespace TeldaVan.Maps
{
    /// <summary>
    /// Shows one GeoObject on the map: markers for its points, a line or a filled polygon. The shape is
    /// drawn in screen pixels, so it is rebuilt whenever the view changes.
    /// </summary>
    public class GMapGeoObjectWrapper : GMapMarker
    {
        private readonly GeoObject _obj;
        private readonly DuplicatePointsRegister _points;
        private readonly DuplicateLinesRegister _lines;
        private readonly bool _highlighted;
        /// <summary>
        /// The marker's only visual element; it ignores hit tests, so mouse input reaches whatever
        /// lies beneath it.
        /// </summary>
        private readonly Path _path = new Path { IsHitTestVisible = false };

        public GMapGeoObjectWrapper(GeoObject obj, DuplicatePointsRegister points, DuplicateLinesRegister lines, bool highlighted)
            : base(obj.Points.Count > 0 ? new PointLatLng(obj.Points[0].Latitude, obj.Points[0].Longitude) : new PointLatLng())
        {
            _obj = obj;
            _points = points;
            _lines = lines;
            _highlighted = highlighted;
            ZIndex = highlighted ? 2 : 1;
            // The shape stays the same element and only its figure changes with the view: setting Shape
            // again would make the map schedule yet another update.
            Shape = _path;
        }

        public override void RegenerateShape(GMapControl map)
        {
            // Pixels are taken relative to the marker's own position, where the Path is placed:
            // with the origin at (100, 50), a point projected to (130, 40) becomes (30, -10).
            var origin = map.FromLatLngToLocal(Position);
            Func<GeoPoint, Point> local = p =>
            {
                var pt = map.FromLatLngToLocal(new PointLatLng(p.Latitude, p.Longitude));
                return new Point(pt.X - origin.X, pt.Y - origin.Y);
            };
            // A width of 0 or less falls back to 2, and highlighting adds 2, so LineWidth 0 on a
            // highlighted object gives 4.
            double lineWidth = (_obj.LineWidth > 0 ? _obj.LineWidth : 2) + (_highlighted ? 2 : 0);
            var geometry = new GeometryGroup { FillRule = FillRule.Nonzero };

            switch (_obj.GeoType)
            {
                case GeoObjectType.Polygon:
                    // With fewer than two points no polygon is drawn and the geometry stays empty.
                    if (_obj.Points.Count > 1)
                    {
                        var figure = new PathFigure { StartPoint = local(_obj.Points[0]), IsClosed = true, IsFilled = true };
                        figure.Segments.Add(new PolyLineSegment(_obj.Points.Skip(1).Select(local), true));
                        geometry.Children.Add(new PathGeometry(new[] { figure }));
                    }
                    break;
                case GeoObjectType.Linestring:
                    foreach (var line in _obj.Lines)
                    {
                        Point a = local(line.A), b = local(line.B);
                        // A segment shared with other objects is moved sideways by its share of line widths,
                        // measured along the register's direction of the segment, whichever way this object runs.
                        double shift = _lines == null ? 0 : _lines.GetShift(line, _obj.Identifier) * lineWidth;
                        var dir = line.NormalizeDirection() == line ? b - a : a - b;
                        // A zero-length segment has no direction to turn into a normal, so it is
                        // drawn unshifted.
                        if (shift != 0 && dir.Length > 0)
                        {
                            // The direction is turned by 90 degrees, made unit length and scaled:
                            // dir (10, 0) with shift -2 gives (0, -2), which moves both ends 2
                            // pixels up.
                            var normal = new Vector(-dir.Y, dir.X) / dir.Length * shift;
                            a += normal;
                            b += normal;
                        }
                        geometry.Children.Add(new LineGeometry(a, b));
                    }
                    break;
                default:
                    // Marker size defaults to 8 and grows by half when highlighted, which gives
                    // 12.
                    double size = (_obj.MarkerSize > 0 ? _obj.MarkerSize : 8) * (_highlighted ? 1.5 : 1);
                    foreach (var point in _obj.Points)
                    {
                        // Points at the same position are spread on a circle whose radius is the
                        // marker size.
                        var center = local(point) + (_points == null ? new Vector() : _points.GetOffset(point, size));
                        geometry.Children.Add(CreateMarker(_obj.Marker, center, size / 2));
                    }
                    break;
            }

            // On a GMapControlEx the brushes for the object's real colours come from the control;
            // on any other map the object's own brushes are used.
            var control = map as GMapControlEx;
            _path.Data = geometry;
            _path.Fill = control != null ? control.GetSolidBrush(_obj.RealBackground) : _obj.BackgroundBrush;
            _path.Stroke = control != null ? control.GetSolidBrush(_obj.RealForeground) : _obj.ForegroundBrush;
            // Point markers keep a thin outline of 1, or 2 when highlighted, while lines and
            // polygons use the computed width.
            _path.StrokeThickness = _obj.GeoType == GeoObjectType.Points ? (_highlighted ? 2 : 1) : lineWidth;
            _path.StrokeDashArray = _obj.LineDashArray ?? new DoubleCollection();
            _path.Opacity = _obj.GeoType == GeoObjectType.Polygon ? 0.6 : 1;
        }

        /// <summary>
        /// The marker's outline around the center; r is half its size.
        /// </summary>
        private static Geometry CreateMarker(MarkerType type, Point c, double r)
        {
            switch (type)
            {
                case MarkerType.Square:
                    return new RectangleGeometry(new Rect(c.X - r, c.Y - r, 2 * r, 2 * r));
                case MarkerType.Triangle:
                    return Polygon(new Point(c.X, c.Y - r), new Point(c.X + r, c.Y + r), new Point(c.X - r, c.Y + r));
                case MarkerType.Cross:
                    return new GeometryGroup { Children = { new LineGeometry(new Point(c.X - r, c.Y - r), new Point(c.X + r, c.Y + r)), new LineGeometry(new Point(c.X - r, c.Y + r), new Point(c.X + r, c.Y - r)) } };
                case MarkerType.Plus:
                    return new GeometryGroup { Children = { new LineGeometry(new Point(c.X - r, c.Y), new Point(c.X + r, c.Y)), new LineGeometry(new Point(c.X, c.Y - r), new Point(c.X, c.Y + r)) } };
                // Even indexes are outer points at radius r and odd ones inner points at r / 2.5,
                // 36 degrees apart; with r = 5 the inner points lie 2 pixels from c.
                case MarkerType.Star:
                    // Five outer points with inner points between them, the first at the top.
                    return Polygon(Enumerable.Range(0, 10).Select(i => new Point(
                        c.X + (i % 2 == 0 ? r : r / 2.5) * Math.Sin(i * Math.PI / 5),
                        c.Y - (i % 2 == 0 ? r : r / 2.5) * Math.Cos(i * Math.PI / 5))).ToArray());
                default:
                    return new EllipseGeometry(c, r, r);
            }
        }

        /// <summary>
        /// A closed, filled figure through the points in order; at least one point is required.
        /// </summary>
        private static Geometry Polygon(params Point[] points)
        {
            var figure = new PathFigure { StartPoint = points[0], IsClosed = true, IsFilled = true };
            figure.Segments.Add(new PolyLineSegment(points.Skip(1), true));
            return new PathGeometry(new[] { figure });
        }
    }
}
