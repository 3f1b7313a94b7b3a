using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Maps
{
    /// <summary>
    /// Set of key columns of a map layer; the values of the chosen columns, joined, key a row or
    /// point (rows with one key form one line or polygon, or share one style value).
    /// </summary>
    public class ColumnSetModel : ViewModelBase
    {
        public MapLayer Layer { get; private set; }

        private int[] _ordinals;

        public ColumnSetModel(MapLayer layer)
        {
            Layer = layer;
            Columns = new List<string>();
        }

        [XmlCollection(typeof(string))]
        public List<string> Columns { get; set; }

        /// <summary>
        /// The layer's data was reloaded: column ordinals are looked up again.
        /// </summary>
        public void ChangedDb()
        {
            _ordinals = null;
        }

        /// <summary>
        /// Ordinals are looked up on the first row and kept until ChangedDb.
        /// </summary>
        public string GetValueKey(ArrayDataRecord row)
        {
            if (_ordinals == null)
                _ordinals = Columns.Select(x => row.GetOrdinal(x)).ToArray();
            return _ordinals.Select(x => x < 0 ? "" : row.GetValue(x).SafeToString()).CreateDelimitedText("|");
        }

        public string GetValueKey(GeoPoint pt)
        {
            return Columns.Select(x => pt.GetValue(x).SafeToString()).CreateDelimitedText("|");
        }
    }
}
