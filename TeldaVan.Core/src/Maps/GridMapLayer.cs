/*
 * Turns rows from a tabular data source into map objects for one layer. RefreshData loads the
 * whole source into the in-memory Data table on a worker thread. ChangedDb then refreshes the
 * column lists and, once per layer, guesses which columns hold geography values or latitude and
 * longitude. GetMapContents reads Data either as coordinate columns, emitting points, polygons or
 * lines through ProcessPoints, or as a geography column, passing each value's text to a
 * GeoObjectBuilder. Column choices and display flags persist as XML, and SaveToXml also writes the
 * loaded table so a saved map redraws without re-reading the source.
 */
using TeldaVan.Core.Utility;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace TeldaVan.Core.Maps
{
    public class GridMapLayer : MapLayer
    {
        /// <summary>
        /// Buffered rows behind every content and column query; null until RefreshData or
        /// LoadFromXml sets it, and the column and content getters treat null as no columns and no
        /// objects.
        /// </summary>
        public InMemoryTable Data;
        /// <summary>
        /// Read by DoRefreshData for both the row format and the rows themselves.
        /// </summary>
        public ITabularDataSource Source;

        private string _latitudeColumn;
        private string _longitudeColumn;
        private string _geographyColumn;
        private bool _showPoints;
        private bool _showPolygons;
        private bool _showLines;
        private string _polygonOrderColumn;
        private string _lineOrderColumn;
        private bool _isSpatial;

        public GridMapLayer(MapViewModel map)
            : base(map)
        {
            PolygonKeyColumns = new ColumnSetModel(this);
            LineKeyColumns = new ColumnSetModel(this);
        }

        [XmlElem]
        public bool AutomaticAnalysePerformed { get; set;}

        [XmlElem]
        public string LatitudeColumn
        {
            get { return _latitudeColumn; }
            // Each setter of a persisted option notifies bindings and calls ChangedThis, which
            // drops the map's cached model and marks the document modified.
            set
            {
                _latitudeColumn = value;
                NotifyChanged("LatitudeColumn");
                ChangedThis();
            }
        }

        [XmlElem]
        public string LongitudeColumn
        {
            get { return _longitudeColumn; }
            set { _longitudeColumn = value; NotifyChanged("LongitudeColumn"); ChangedThis(); }
        }

        [XmlElem]
        public string GeographyColumn
        {
            get { return _geographyColumn; }
            set { _geographyColumn = value; NotifyChanged("GeographyColumn"); ChangedThis(); }
        }

        [XmlElem]
        public bool ShowPoints
        {
            // The shape flags read false while the layer is spatial even if set; for example,
            // _showPoints true with IsSpatial true reads as false, and the stored value shows
            // again once the layer switches back to coordinates.
            get { return _showPoints && IsCoordinates; }
            set { _showPoints = value; NotifyChanged("ShowPoints"); ChangedThis(); }
        }

        [XmlElem]
        public bool ShowPolygons
        {
            get { return _showPolygons && IsCoordinates; }
            set { _showPolygons = value; NotifyChanged("ShowPolygons"); ChangedThis(); }
        }

        [XmlElem]
        public bool ShowLines
        {
            get { return _showLines && IsCoordinates; }
            set { _showLines = value; NotifyChanged("ShowLines"); ChangedThis(); }
        }

        [XmlElem]
        public string PolygonOrderColumn
        {
            get { return _polygonOrderColumn; }
            set { _polygonOrderColumn = value; NotifyChanged("PolygonOrderColumn"); ChangedThis(); }
        }

        [XmlElem]
        public string LineOrderColumn
        {
            get { return _lineOrderColumn; }
            set { _lineOrderColumn = value; NotifyChanged("LineOrderColumn"); ChangedThis(); }
        }

        /// <summary>
        /// IsCoordinates and IsSpatial are two views of the single _isSpatial field, so exactly one
        /// of them is true at any time.
        /// </summary>
        public bool IsCoordinates
        {
            get { return !_isSpatial; }
            set { _isSpatial = !value;
                ChangedSpatial();
            }
        }

        /// <summary>
        /// Both mode setters call this so that bindings re-read the shape flags, whose getters
        /// depend on the mode, along with both mode properties.
        /// </summary>
        private void ChangedSpatial()
        {
            NotifyChanged("ShowLines");
            NotifyChanged("ShowPoints");
            NotifyChanged("ShowPolygons");
            NotifyChanged("IsSpatial");
            NotifyChanged("IsCoordinates");
            ChangedThis();
        }

        [XmlElem]
        public bool IsSpatial
        {
            get { return _isSpatial; }
            set
            {
                _isSpatial = value;
                ChangedSpatial();
            }
        }

        /// <summary>
        /// Returns null for a missing column (index -1) or a null cell; otherwise it parses the
        /// value's string form with double.Parse, which throws on text that is not a number.
        /// </summary>
        private double? GetDoubleColumn(ArrayDataRecord row, int index)
        {
            if (index < 0)
                return null;
            var val = row.GetValue(index);
            if (val == null)
                return null;
            return double.Parse(val.ToString());
        }

        public override LayerType LayerType
        {
            get { return LayerType.Grid; }
        }

        [XmlSubElem]
        public ColumnSetModel PolygonKeyColumns { get; private set; }

        [XmlSubElem]
        public ColumnSetModel LineKeyColumns { get; private set; }

        /// <summary>
        /// Empty until Data is loaded, so bindings can read it before the first refresh.
        /// </summary>
        public override List<ColumnInfo> AvailableColumns
        {
            get
            {
                if (Data == null)
                    return new List<ColumnInfo>();
                return Data.Structure.Columns;
            }
        }

        public List<string> AvailableColumnNames
        {
            get
            {
                return AvailableColumns.Select(x => x.Name).ToList();
            }
        }

        /// <summary>
        /// Maps a column name to its ordinal in Data, or to -1 when the name is null or absent from
        /// the structure; Data must already be loaded.
        /// </summary>
        private int GetColumnOrdinal(string name)
        {
            if (name == null)
                return -1;
            var col = Data.Structure.FindColumn(name);
            if (col == null)
                return -1;
            return col.ColumnOrder;
        }


        /// <summary>
        /// The load runs on the thread pool while a wait message shows, and the message is cleared
        /// even if loading throws. Only a successful load reaches ChangedDb and ChangedThis, which
        /// run after the await.
        /// </summary>
        public async Task RefreshData()
        {
            SetWaitMessage("Loading data...");
            try
            {
                await Task.Run(() =>
                {
                    DoRefreshData();
                });
            }
            finally
            {
                ClearWaitMessage();
            }
            ChangedDb();
            ChangedThis();
        }

        /// <summary>
        /// The column lists and both key-column models are refreshed before WantAnalyse, so any
        /// columns it picks are already among the available ones.
        /// </summary>
        protected override void ChangedDb()
        {
            base.ChangedDb();
            NotifyChanged("AvailableColumns");
            NotifyChanged("AvailableColumnNames");
            PolygonKeyColumns.ChangedDb();
            LineKeyColumns.ChangedDb();
            WantAnalyse();
        }

        /// <summary>
        /// The flag is set before detection and is persisted, so the guess runs at most once per
        /// layer even when nothing matches, and later refreshes do not overwrite what the user
        /// chose afterwards.
        /// </summary>
        private void WantAnalyse()
        {
            if (Data == null)
                return;

            if (AutomaticAnalysePerformed)
                return;

            AutomaticAnalysePerformed = true;

            // A geography-typed column wins and switches the layer to spatial mode. Only without
            // one are names searched, case-insensitively, for "lat" and "lon"; for example,
            // columns Id, Latitude and Longitude give Latitude and Longitude and turn points on.
            var geoCol = Data.Structure.Columns.FirstOrDefault(x => x.DataType != null && x.DataType.ToLower().Contains("geography"));
            if (geoCol != null)
            {
                IsSpatial = true;
                GeographyColumn = geoCol.Name;
                return;
            }

            var latCol = Data.Structure.Columns.FirstOrDefault(x => x.Name != null && x.Name.ToLower().Contains("lat"));
            var lonCol = Data.Structure.Columns.FirstOrDefault(x => x.Name != null && x.Name.ToLower().Contains("lon"));
            if (latCol != null && lonCol != null)
            {
                LatitudeColumn = latCol.Name;
                LongitudeColumn = lonCol.Name;
                IsCoordinates = true;
                ShowPoints = true;
            }

        }

        /// <summary>
        /// Reads the row format and the full reader into a new table and only then assigns Data, so
        /// readers of Data never see a half-filled table.
        /// </summary>
        private void DoRefreshData()
        {
            using (var ctx = TeldaVanScripting.CreateShellContext())
            {
                TableInfo format = Source.GetRowFormat(ctx);
                using (var rd = Source.CreateReader(ctx))
                {
                    var data = new InMemoryTable(format, rd);
                    Data = data;
                }
            }
        }

        /// <summary>
        /// Column ordinals are resolved once per call; because IsCoordinates and IsSpatial are
        /// complementary, only one of the two branches below produces objects.
        /// </summary>
        public override List<GeoObject> GetMapContents()
        {
            if (Data == null)
                return new List<GeoObject>();
            using (new NeutralCultureObject())
            {
                var builder = new GeoObjectBuilder();
                int polyIndex = GetColumnOrdinal(PolygonOrderColumn);
                int lineIndex = GetColumnOrdinal(LineOrderColumn);
                if (IsCoordinates)
                {
                    if (ShowPoints)
                    {
                        // Points pass no key columns, so every point gets an empty group key;
                        // lines use width 3, while points and polygons use 1.
                        ProcessPoints(builder, -1, GeoObjectType.Points, null, 1);
                    }
                    if (ShowPolygons)
                    {
                        ProcessPoints(builder, polyIndex, GeoObjectType.Polygon, PolygonKeyColumns, 1);
                    }
                    if (ShowLines)
                    {
                        ProcessPoints(builder, lineIndex, GeoObjectType.Linestring, LineKeyColumns, 3);
                    }
                }
                if (IsSpatial)
                {
                    int geoIndex = GetColumnOrdinal(GeographyColumn);
                    foreach (var row in Data.Rows)
                    {
                        // Each non-null geography value becomes one object from its text form,
                        // with no per-row info values.
                        string wkt = row.SafeGetValue(geoIndex).SafeToString();
                        if (wkt == null)
                            continue;
                        builder.AddItem(null, "", null, null, wkt, lineWidth: 3, markerRadius: 5, info: new List<GeoInfoValue>());
                    }
                }
                return builder.Objects;
            }
        }

        /// <summary>
        /// Emits one builder item per row that has both coordinates and skips rows missing either.
        /// Each item carries the shape type, a group key from idColumns (empty when none) and an
        /// order key read from the orderIndex column.
        /// </summary>
        private void ProcessPoints(GeoObjectBuilder builder, int orderIndex, GeoObjectType geoType, ColumnSetModel idColumns, double lineWidth)
        {
            int latIndex = GetColumnOrdinal(LatitudeColumn);
            int lonIndex = GetColumnOrdinal(LongitudeColumn);
            foreach (var row in Data.Rows)
            {
                var lat = GetDoubleColumn(row, latIndex);
                var lon = GetDoubleColumn(row, lonIndex);
                if (lat == null || lon == null)
                    continue;

                // Info lists every field of the row for display: null as "(NULL)", DateTime in the
                // sortable pattern with the T separator replaced by a space, and anything else
                // formatted with the invariant culture.
                List<GeoInfoValue> info = new List<GeoInfoValue>();
                for (int i = 0; i < row.FieldCount; i++)
                {
                    var val = row.GetValue(i);
                    string fmtval;
                    if (val == null)
                        fmtval = "(NULL)";
                    else if (val is DateTime)
                        fmtval = ((DateTime) val).ToString("s").Replace("T", " ");
                    else
                        fmtval = Convert.ToString(val, CultureInfo.InvariantCulture);
                    info.Add(new GeoInfoValue { Name = row.GetName(i), Value = fmtval });
                }
                builder.AddItem(geoType, idColumns == null ? "" : idColumns.GetValueKey(row), lat, lon, null, lineWidth: lineWidth, markerRadius: 5, orderKey: row.SafeGetValue(orderIndex).SafeToString(), info: info);
            }
        }



        /// <summary>
        /// After the base writes the layer type and properties, the table structure and rows are
        /// stored as Structure and Data children; this expects Data to be loaded.
        /// </summary>
        public override void SaveToXml(XmlElement xml)
        {    
            base.SaveToXml(xml);
            Data.Structure.SaveToXml(xml.AddChild("Structure"));
            Data.SaveToXml(xml.AddChild("Data"));
            
        }

        /// <summary>
        /// Rebuilds the table from the Structure and Data children that SaveToXml writes, so the
        /// layer can draw without reading Source.
        /// </summary>
        public override void LoadFromXml(XmlElement xml)
        {
            base.LoadFromXml(xml);
            var structure = new TableInfo(null);
            structure.LoadFromXml(xml.FindElement("Structure"));
            Data = new InMemoryTable(structure, xml.FindElement("Data"));
        }
    }
}
