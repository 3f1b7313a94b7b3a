namespace TeldaVan.Maps
{
    /// <summary>
    /// A point in screen pixels, for hit tests on the map.
    /// </summary>
    public class Point2D
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }

        public double Y { get; private set; }
    }
}
