/*
 * Stores a segment between two map points; NormalizeDirection puts the end with the smaller
 * latitude-plus-longitude sum first, returning a new line only when it swaps the ends.
 */
namespace TeldaVan.Core.Maps
{
    public class GeoLine
    {
        public GeoPoint A;
        public GeoPoint B;
        public GeoLine(GeoPoint a, GeoPoint b)
        {
            A = a;
            B = b;
        }

        public GeoLine NormalizeDirection()
        {
            if (A.Latitude + A.Longitude > B.Latitude+B.Longitude)
                return new GeoLine(B, A);
            return this;
        }

   }
}
