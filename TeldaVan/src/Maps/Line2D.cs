using System;

namespace TeldaVan.Maps
{
    /// <summary>
    /// A line segment in screen pixels, for hit tests on the map.
    /// </summary>
    public class Line2D
    {
        public Line2D(Point2D a, Point2D b)
        {
            A = a;
            B = b;
        }

        public Point2D A { get; private set; }

        public Point2D B { get; private set; }

        /// <summary>
        /// Distance of the point from the segment: from its nearest point, which is an end point when the
        /// perpendicular foot falls outside the segment.
        /// </summary>
        public double DistFromLine(Point2D p)
        {
            double dx = B.X - A.X, dy = B.Y - A.Y;
            double len2 = dx * dx + dy * dy;
            double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - A.X) * dx + (p.Y - A.Y) * dy) / len2));
            double nx = A.X + t * dx - p.X, ny = A.Y + t * dy - p.Y;
            return Math.Sqrt(nx * nx + ny * ny);
        }
    }
}
