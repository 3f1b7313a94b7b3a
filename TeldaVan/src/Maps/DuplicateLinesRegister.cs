using System;
using System.Collections.Generic;
using TeldaVan.Core.Maps;

namespace TeldaVan.Maps
{
    /// <summary>
    /// Collects the map objects (by identifier) that share a segment, so that each draws it shifted
    /// sideways and all of them stay visible.
    /// </summary>
    public class DuplicateLinesRegister
    {
        private readonly Dictionary<Tuple<double, double, double, double>, List<string>> _owners = new Dictionary<Tuple<double, double, double, double>, List<string>>();

        private static Tuple<double, double, double, double> GetKey(GeoLine line)
        {
            // Both directions of a segment give the same key.
            var norm = line.NormalizeDirection();
            return Tuple.Create(norm.A.Latitude, norm.A.Longitude, norm.B.Latitude, norm.B.Longitude);
        }

        public void RegisterLine(GeoLine line, string identifier)
        {
            var key = GetKey(line);
            List<string> owners;
            if (!_owners.TryGetValue(key, out owners))
                _owners[key] = owners = new List<string>();
            if (!owners.Contains(identifier))
                owners.Add(identifier);
        }

        /// <summary>
        /// How many line widths the object's copy of the segment is moved sideways: 0 when it is the only
        /// one, else e.g. -0.5 and 0.5 for two objects, -1, 0 and 1 for three.
        /// </summary>
        public double GetShift(GeoLine line, string identifier)
        {
            List<string> owners;
            if (!_owners.TryGetValue(GetKey(line), out owners) || owners.Count < 2)
                return 0;
            int index = owners.IndexOf(identifier);
            return index < 0 ? 0 : index - (owners.Count - 1) / 2.0;
        }
    }
}
