using System;
using System.Collections.Generic;
using System.Windows;
using TeldaVan.Core.Maps;

namespace TeldaVan.Maps
{
    /// <summary>
    /// Counts the points of a map that lie at the same position, so that their markers can be drawn
    /// side by side on a small circle instead of one over another.
    /// </summary>
    public class DuplicatePointsRegister
    {
        private readonly Dictionary<Tuple<double, double>, int> _counts = new Dictionary<Tuple<double, double>, int>();
        private readonly Dictionary<GeoPoint, int> _indexes = new Dictionary<GeoPoint, int>();

        public void RegisterPoint(GeoPoint point)
        {
            if (_indexes.ContainsKey(point))
                return;
            var key = Tuple.Create(point.Latitude, point.Longitude);
            int count;
            _counts.TryGetValue(key, out count);
            _indexes[point] = count;
            _counts[key] = count + 1;
        }

        /// <summary>
        /// Pixel offset of the point's marker: none for a single point, else the point's place on a circle
        /// of the given radius around the position, e.g. 2 points go left and right.
        /// </summary>
        public Vector GetOffset(GeoPoint point, double radius)
        {
            int index, count;
            if (!_indexes.TryGetValue(point, out index) || !_counts.TryGetValue(Tuple.Create(point.Latitude, point.Longitude), out count) || count < 2)
                return new Vector();
            double angle = 2 * Math.PI * index / count;
            return new Vector(-radius * Math.Cos(angle), radius * Math.Sin(angle));
        }
    }
}
