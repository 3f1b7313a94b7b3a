/*
 * Map layer whose geo objects are held directly in its Objects list, which is both the layer's
 * content and what is serialized as an XML collection of GeoObject. AvailableColumns derives the
 * attribute columns from the InfoData of every point of every object, builds that list on first
 * read and returns the cached list on every later read.
 */
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.Structure;
using System.Xml.Serialization;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.CommonDataLayer;

namespace TeldaVan.Core.Maps
{
    public class NativeMapLayer : MapLayer
    {
        public NativeMapLayer(MapViewModel map)
            : base(map)
        {
            Objects = new List<GeoObject>();
        }

        [XmlCollection(typeof(GeoObject))]
        public List<GeoObject> Objects { get; private set; }

        public override List<GeoObject> GetMapContents()
        {
            return Objects;
        }

        List<ColumnInfo> _availableColumns;
        public override List<DbShell.Driver.Common.Structure.ColumnInfo> AvailableColumns
        {
            get
            {
                if (_availableColumns == null)
                {
                    // Maps each column name to one storage type. The first storage seen for a name
                    // is kept, and any later storage other than Unknown or Datetime overwrites it,
                    // so the last such type wins. For example, Datetime then Int32 gives Int32,
                    // while Unknown then Datetime stays Unknown.
                    var columnDicOnlyWithType = new Dictionary<string, DbShell.Driver.Common.CommonDataLayer.TypeStorage>();
                    foreach (var obj in Objects)
                        foreach (var pt in obj.Points)
                            foreach (var info in pt.InfoData)
                            {
                                if (!columnDicOnlyWithType.ContainsKey(info.Name))
                                    columnDicOnlyWithType[info.Name] = info.OriginalStorage;
                                if (info.OriginalStorage != TypeStorage.Unknown && info.OriginalStorage != TypeStorage.Datetime)
                                    columnDicOnlyWithType[info.Name] = info.OriginalStorage;
                            }

                    // Each name becomes a ColumnInfo carrying only its Name and the common type
                    // TypeTool maps its storage to, ordered with SortByKey on Name.
                    _availableColumns = new List<ColumnInfo>();
                    _availableColumns.AddRange(
                        columnDicOnlyWithType.Select(x => new ColumnInfo(null) { Name = x.Key, CommonType = TypeTool.GetCommonType(x.Value) })
                    );
                    _availableColumns.SortByKey(x=>x.Name);
                }
                return _availableColumns;
            }
        }
        public override LayerType LayerType
        {
            get { return LayerType.Native; }
        }
    }
}
