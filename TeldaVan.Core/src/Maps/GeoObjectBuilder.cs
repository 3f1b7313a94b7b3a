/*
 * Turns rows of map data into a list of GeoObjects that a MapModel is built from.
 * AddFromGeoSqlReader walks each result set of a reader. Sets that a Set... name accepts change
 * the builder's default type, marker, line style, colours, widths or object id. Every other set is
 * read row by row, and each row goes to AddItem. AddItem groups points by type and object id in
 * _currentObjects, opens a new object when the styling changes, and adds WKT geometries as
 * separate objects. The static CreateModel runs a fresh builder over a reader and wraps the
 * collected Objects in a MapModel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using System.Linq;

namespace TeldaVan.Core.Maps
{
    /// <summary>
    /// One builder accumulates state across all AddItem calls, and what earlier calls left in
    /// _currentObjects decides where later points go.
    /// </summary>
    public class GeoObjectBuilder
    {
        /// <summary>
        /// Every object created, in creation order. When a key is rebound in _currentObjects, the
        /// replaced object stays here, so one id can yield several objects.
        /// </summary>
        public List<GeoObject> Objects = new List<GeoObject>();

        /// <summary>
        /// Maps the type_id key to the object that currently receives that key's points. WKT
        /// geometries are stored under fresh GUID keys, so no later row ever matches them.
        /// </summary>
        private Dictionary<string, GeoObject> _currentObjects = new Dictionary<string, GeoObject>();
        /// <summary>
        /// Default type for rows with no Type column or a null Type value; until SetType is seen it
        /// is the enum's default value.
        /// </summary>
        private GeoObjectType _defType;
        /// <summary>
        /// Defaults that settings result sets can change and that rows fall back to when their own
        /// column is missing.
        /// </summary>
        private MarkerType _defMarker = MarkerType.Square;
        private string _defLineStyle = "solid";
        private double _defLineWidth = 1;
        private double _defMarkerSize = 5;
        private string _defForeground;
        private string _defBackground;
        /// <summary>
        /// Resolve ForegroundKey and BackgroundKey values in AddItem; SetForegrounds and
        /// SetBackgrounds replace their value lists.
        /// </summary>
        private CyclicStyleManager _fgManager = CyclicStyleManager.CreateColors();
        private CyclicStyleManager _bgManager = CyclicStyleManager.CreateColors();

        /// <summary>
        /// Adds an item drawn in the builder's default colours, marker and line style.
        /// </summary>
        public void AddItem(GeoObjectType? type, string id, double? latitude, double? longitude, string wkt,
                            double lineWidth = 1, double markerRadius = 5, string orderKey = null, List<GeoInfoValue> info = null)
        {
            // No colour keys, label or highlight are passed, so colours come from the builder
            // defaults and the point's order comes from orderKey.
            AddItem(type, id, latitude, longitude, wkt, _defForeground, _defBackground, info, _defMarker, _defLineStyle, lineWidth, markerRadius,
                null, null, orderKey, null, null);
        }

        /// <summary>
        /// Adds one row: a point to the object for type and id, and/or the geometries parsed from
        /// wkt. A null type skips the point part, so latitude and longitude are then ignored. A
        /// null wkt skips the geometry part.
        /// </summary>
        public void AddItem(GeoObjectType? type, string id, double? latitude, double? longitude, string wkt, string foreground, string background, List<GeoInfoValue> infodata,
                            MarkerType marker, string lineStyle, double lineWidth, double markerSize,
                            string fgkey, string bgkey,
                            string order,
                            string label, 
                            string highlight)
        {
            // A key overrides any explicit colour: the manager's value for fgkey replaces
            // foreground, and likewise bgkey replaces background.
            if (fgkey != null) foreground = _fgManager.GetValue(fgkey);
            if (bgkey != null) background = _bgManager.GetValue(bgkey);

            if (type != null)
            {
                string currObjectKey = ObjectKey(type.Value, id);

                // Style signatures: a linestring compares only its stroke, while a point set also
                // compares fill, marker and size. Comparing a signature with the stored object
                // tells whether this row may extend that object.
                var lineKey = currObjectKey + "|" + foreground + "|" + lineStyle + "|" + lineWidth +"|"+highlight;
                var pointsKey = currObjectKey + "|" + foreground + "|" + background + "|" + lineWidth + "|" + markerSize + "|" + marker + "|" + highlight;

                GeoObject currObject = null;

                if (_currentObjects.ContainsKey(currObjectKey))
                    currObject = _currentObjects[currObjectKey];

                if (currObject != null)
                {
                    // A linestring whose stroke changes is split, and the new segment starts at
                    // the previous segment's last point so the drawn line stays connected. Later
                    // rows extend the new segment. E.g. points A and B in red, then C in blue,
                    // give a red A-B line and a blue B-C line. With fewer than two points there is
                    // no split and the line keeps its first style.
                    if (currObject.GeoType == GeoObjectType.Linestring && lineKey != currObject.LineKey && currObject.Points.Count >= 2)
                    {
                        var newLine = new GeoObject
                                          {
                                              GeoType = GeoObjectType.Linestring,
                                              Foreground = foreground,
                                              Background = background,
                                              Marker = marker,
                                              LineStyle = lineStyle,
                                              LineWidth = lineWidth,
                                              MarkerSize = markerSize,
                                              LineKey = lineKey,
                                              PointsKey = pointsKey,
                                              Highlight = highlight,
                                              Identifier = id,
                                          };

                        // Seeding with the shared point is what joins the two segments on the map.
                        newLine.Points.Add(currObject.Points.Last());
                        _currentObjects[currObjectKey] = newLine;
                        Objects.Add(newLine);
                        currObject = newLine;
                    }

                    // A point set with a different style is not split but replaced. Setting it to
                    // null makes the block below create a new object and rebind the key, and the
                    // old object remains in Objects.
                    if (currObject.GeoType == GeoObjectType.Points && pointsKey != currObject.PointsKey)
                    {
                        currObject = null;
                    }


                }

                // Reached on the first row of a key or after a point-style change; the new object
                // takes this row's type, style and id.
                if (currObject == null)
                {
                    currObject = new GeoObject
                                     {
                                         GeoType = type.Value,
                                         Foreground = foreground,
                                         Background = background,
                                         Marker = marker,
                                         LineStyle = lineStyle,
                                         LineWidth = lineWidth,
                                         MarkerSize = markerSize,
                                         LineKey = lineKey,
                                         PointsKey = pointsKey,
                                         Identifier = id,
                                         Highlight = highlight,
                                     };

                    _currentObjects[currObjectKey] = currObject;
                    Objects.Add(currObject);
                }



                // A row missing either coordinate adds no point, although the object above has
                // still been created.
                if (latitude != null && longitude != null)
                {
                    int? orderInt = null;
                    int x;
                    // A non-numeric order string counts as no order.
                    if (!string.IsNullOrEmpty(order) && int.TryParse(order, out x))
                    {
                        orderInt = x;
                    }

                    var point = new GeoPoint { Latitude = latitude.Value, Longitude = longitude.Value, InfoData = infodata, Order = orderInt, Label = label};
                    bool added = false;

                    // Ordered insertion happens only when this point and every existing point have
                    // an order; otherwise the point is appended. A single unordered point in the
                    // list therefore makes every later point append.
                    if (orderInt!= null && currObject.Points.Any())
                    {
                        if (currObject.Points.All(p=>p.Order != null))
                        {
                            // Inserts before the first point with a strictly larger order, so
                            // equal orders keep their arrival order. E.g. with orders 1,3,5 a new
                            // 4 gets index 2, giving 1,3,4,5. A new 6 finds no larger order and is
                            // appended.
                            var idx = currObject.Points.IndexOfIf(p => p.Order > orderInt);
                            if (idx >= 0 && idx < currObject.Points.Count)
                            {
                                currObject.Points.Insert(idx, point);
                            }
                            else
                            {
                                currObject.Points.Add(point);
                            }
                            added = true;
                        }
                    }
                    
                    if (!added)
                        currObject.Points.Add(point);
                }
            }

            // Geometry text does not depend on type, so one row can add both a point and parsed
            // geometries.
            if (wkt != null)
            {
                
                // Any exception from parsing or styling is swallowed. Geometries added before the
                // exception stay in Objects, and the point part above is unaffected.
                try
                {
                    // Each parsed geometry becomes its own object, styled from this row.
                    var geoms = GeometryParser.ParseGeometry(wkt);
                    foreach (var g in geoms)
                    {  
                        g.Background = background;
                        g.Foreground = foreground;
                        g.LineStyle = lineStyle;
                        g.Marker = marker;
                        g.MarkerSize = markerSize;
                        g.LineWidth = lineWidth;
                        g.Identifier = id;
                        g.Highlight = highlight;

                        // A new GUID key means the geometry is never grouped with a later row.
                        _currentObjects[Guid.NewGuid().ToString()] = g;

                        Objects.Add(g);
                        // When there is info data, each point is rebuilt with only its coordinates
                        // kept and this row's info data and label attached.
                        if (infodata.Any())
                        {
                            for (int i = 0; i < g.Points.Count; i++)
                            {
                                var p = g.Points[i];
                                g.Points[i] = new GeoPoint
                                                  {
                                                      Latitude = p.Latitude,
                                                      Longitude = p.Longitude,
                                                      InfoData = infodata,
                                                      Label = label
                                                  };
                            }
                        }
                        
                    }

                }
                catch
                {
                }
                
            }
        }

        /// <summary>
        /// Grouping key for points, e.g. type Linestring and id A give "Linestring_A".
        /// </summary>
        private string ObjectKey(GeoObjectType type, string id)
        {
            return type + "_" + id;
        }        

        /// <summary>
        /// Wraps the builder's Objects list, passing null as the second argument.
        /// </summary>
        public MapModel CreateModel()
        {
            return new MapModel(Objects, null);
        }        


        /// <summary>
        /// Reads every result set of the reader. A set that one of the Set... names accepts changes
        /// builder state only, and every other set is read as map rows. These state changes persist
        /// into later sets, so a settings set affects only the data sets that follow it.
        /// </summary>
        public void AddFromGeoSqlReader(ICdlReader reader, Action<string> log = null)
        {
            string setObject = null;
            do
            {
                // Rows without Object columns are grouped under this id. It is a SetObject value
                // from an earlier set, otherwise a new GUID per result set, so default-grouped
                // rows from different sets never join.
                string defObject = setObject ?? Guid.NewGuid().ToString();

                var ts = reader.Structure;

                // The chain stops at the first name TestSetDefault accepts, and only when none
                // accepts is the set treated as data. Type and marker names are parsed
                // case-insensitively, and Enum.Parse throws on an unknown name.
                if (!Widgets.WidgetMiners.UserWidgetMiner.TestSetDefault(reader, "SetType", x => _defType = (GeoObjectType)Enum.Parse(typeof(GeoObjectType), x, true), log))
                    if (!Widgets.WidgetMiners.UserWidgetMiner.TestSetDefault(reader, "SetMarker", x => _defMarker = (MarkerType)Enum.Parse(typeof(MarkerType), x, true), log))
                        if (!Widgets.WidgetMiners.UserWidgetMiner.TestSetDefault(reader, "SetLineStyle", x => _defLineStyle = x, log))
                            if (!Widgets.WidgetMiners.UserWidgetMiner.TestSetDefault(reader, "SetObject", x => setObject = x, log))
                                if (!Widgets.WidgetMiners.UserWidgetMiner.TestSetDefault(reader, "SetForeground", x => _defForeground = x, log))
                                    if (!Widgets.WidgetMiners.UserWidgetMiner.TestSetDefault(reader, "SetBackground", x => _defBackground = x, log))
                                        if (!Widgets.WidgetMiners.UserWidgetMiner.TestSetDefault(reader, "SetForegrounds", x => SetColorList(_fgManager, x), log))
                                            if (!Widgets.WidgetMiners.UserWidgetMiner.TestSetDefault(reader, "SetBackgrounds", x => SetColorList(_bgManager, x), log))
                                                if (!Widgets.WidgetMiners.UserWidgetMiner.TestSetDefault(reader, "SetLineWidth", x => SetDouble(ref _defLineWidth, x), log))
                                                    if (!Widgets.WidgetMiners.UserWidgetMiner.TestSetDefault(reader, "SetMarkerSize", x => SetDouble(ref _defMarkerSize, x), log))
                                                    {

                                                        // Columns are found by case-insensitive name, and
                                                        // the code treats a negative index as an absent
                                                        // column whose value is skipped for each row.
                                                        var latDataIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "Latitude", StringComparison.OrdinalIgnoreCase) == 0);
                                                        var lonDataIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "Longitude", StringComparison.OrdinalIgnoreCase) == 0);
                                                        var objTypeIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "Type", StringComparison.OrdinalIgnoreCase) == 0);
                                                        // Every column named Object is kept, because
                                                        // together they form the object id.
                                                        var allObjNameIndex = Enumerable.Range(0, ts.Columns.Count).Where(i => string.Compare(ts.Columns[i].Name, "Object", StringComparison.OrdinalIgnoreCase) == 0).ToList();
                                                        var fgIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "Foreground", StringComparison.OrdinalIgnoreCase) == 0);
                                                        var bgIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "Background", StringComparison.OrdinalIgnoreCase) == 0);
                                                        var imgIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "Geography", StringComparison.OrdinalIgnoreCase) == 0);

                                                        var fgkeyIndex =
                                                            ts.Columns.IndexOfIf(
                                                                x => string.Compare(x.Name, "ForegroundKey", StringComparison.OrdinalIgnoreCase) == 0);
                                                        var bgkeyIndex =
                                                            ts.Columns.IndexOfIf(
                                                                x => string.Compare(x.Name, "BackgroundKey", StringComparison.OrdinalIgnoreCase) == 0);

                                                        var markerIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "Marker", StringComparison.OrdinalIgnoreCase) == 0);
                                                        var lineStyleIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "LineStyle", StringComparison.OrdinalIgnoreCase) == 0);
                                                        var lineWidthIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "LineWidth", StringComparison.OrdinalIgnoreCase) == 0);
                                                        var markerSizeIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "MarkerSize", StringComparison.OrdinalIgnoreCase) == 0);
                                                        var labelIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "Label", StringComparison.OrdinalIgnoreCase) == 0);
                                                        var highlightIndex = ts.Columns.IndexOfIf(x => string.Compare(x.Name, "Highlight", StringComparison.OrdinalIgnoreCase) == 0);

                                                        // Info columns are all the remaining columns.
                                                        // Removing the index of an absent column removes
                                                        // nothing, since the list holds only 0 to Count-1.
                                                        var info_Indexes = new List<int>(Enumerable.Range(0, ts.Columns.Count));
                                                        info_Indexes.Remove(latDataIndex);
                                                        info_Indexes.Remove(lonDataIndex);
                                                        info_Indexes.Remove(objTypeIndex);
                                                        allObjNameIndex.ForEach(x => info_Indexes.Remove(x)); 
                                                        info_Indexes.Remove(fgIndex);
                                                        info_Indexes.Remove(bgIndex);
                                                        info_Indexes.Remove(imgIndex);
                                                        info_Indexes.Remove(fgkeyIndex);
                                                        info_Indexes.Remove(bgkeyIndex);
                                                        info_Indexes.Remove(markerIndex);
                                                        info_Indexes.Remove(lineStyleIndex);
                                                        info_Indexes.Remove(lineWidthIndex);
                                                        info_Indexes.Remove(markerSizeIndex);
                                                        info_Indexes.Remove(labelIndex);
                                                        info_Indexes.Remove(highlightIndex);

                                                        int cnt = 0;
                                                        while (reader.Read())
                                                        {
                                                            double? lat = null;
                                                            double? lon = null;
                                                            // Each row starts from the builder defaults current
                                                            // for this set, and any present column overrides
                                                            // them. A null Type or Marker keeps the default.
                                                            GeoObjectType type = _defType;
                                                            string parentId = defObject;
                                                            string foreground = _defForeground;
                                                            string background = _defBackground;
                                                            string wkt = null;
                                                            List<GeoInfoValue> infoData = new List<GeoInfoValue>();
                                                            string fgkey = null;
                                                            string bgkey = null;
                                                            MarkerType marker = _defMarker;
                                                            string lineStyle = _defLineStyle;
                                                            double lineWidth = _defLineWidth;
                                                            double markerSize = _defMarkerSize;
                                                            string label = null;
                                                            string highlight = null;




                                                            if (latDataIndex >= 0)
                                                                lat = reader.SafeDouble(latDataIndex);

                                                            if (lonDataIndex >= 0)
                                                                lon = reader.SafeDouble(lonDataIndex);

                                                            if (objTypeIndex >= 0 && reader.SafeString(objTypeIndex) != null)
                                                                type = (GeoObjectType)Enum.Parse(typeof(GeoObjectType), reader.SafeString(objTypeIndex), true);

                                                            // Object values are joined with "||", with nulls as
                                                            // empty text, e.g. values A and null give "A||".
                                                            if (allObjNameIndex.Any())
                                                                parentId = string.Join("||", reader.GetValuesByCols(allObjNameIndex.ToArray()).Select(x => x.SafeToString() ?? ""));

                                                            if (bgIndex >= 0)
                                                                background = reader.SafeString(bgIndex);

                                                            if (fgIndex >= 0)
                                                                foreground = reader.SafeString(fgIndex);

                                                            if (imgIndex >= 0)
                                                                wkt = reader.SafeString(imgIndex);

                                                            if (fgkeyIndex >= 0)
                                                                fgkey = reader.SafeString(fgkeyIndex);

                                                            if (bgkeyIndex >= 0)
                                                                bgkey = reader.SafeString(bgkeyIndex);

                                                            if (markerIndex >= 0 && reader.SafeString(markerIndex) != null)
                                                                marker = (MarkerType)Enum.Parse(typeof(MarkerType), reader.SafeString(markerIndex), true);

                                                            if (lineStyleIndex >= 0)
                                                                lineStyle = reader.SafeString(lineStyleIndex);

                                                            if (lineWidthIndex >= 0)
                                                                lineWidth = reader.SafeDouble(lineWidthIndex);

                                                            if (markerSizeIndex >= 0)
                                                                markerSize = reader.SafeDouble(markerSizeIndex);

                                                            if(labelIndex>=0)
                                                                label = reader.SafeString(labelIndex);

                                                            if(highlightIndex>=0)
                                                                highlight = reader.SafeString(highlightIndex);

                                                            foreach (int idx in info_Indexes)
                                                            {
                                                                if (idx >= 0)
                                                                    reader.ReadValue(idx);
                                                                // The storage type is taken right after ReadValue
                                                                // for this column, since GetFieldType is given no
                                                                // index.
                                                                infoData.Add(new GeoInfoValue { Name = ts.Columns[idx].Name, Value = reader.SafeString(idx), OriginalStorage = reader.GetFieldType()});
                                                            }

                                                            // Order is passed as null, so rows from a reader are
                                                            // always appended in read order and never sorted.
                                                            AddItem(type, parentId, lat, lon, wkt, foreground, background, infoData, marker, lineStyle, lineWidth, markerSize, fgkey, bgkey, null, label, highlight);
                                                            cnt++;
                                                        }

                                                        // The row count is logged once per data set.
                                                        if (log != null)
                                                            log(string.Format("Loaded {0} rows with map data", cnt));
                                                    }
            }
            while (reader.NextResult());

        }

        /// <summary>
        /// Leaves value unchanged on empty or unparsable text. Parsing uses the invariant culture
        /// with NumberStyles.Number, so "2.5" gives 2.5, "2,5" is read with a thousands separator
        /// as 25, and exponents are rejected.
        /// </summary>
        private void SetDouble(ref double value, string s)
        {
            if (string.IsNullOrEmpty(s))
                return;

            double x;
            if (double.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out x))
            {
                value = x;
            }
        }
        /// <summary>
        /// Splits a comma list and trims each entry, so "red, blue" gives red and blue. Empty text
        /// keeps the current list.
        /// </summary>
        private void SetColorList(CyclicStyleManager colorsMmanager, string item)
        {
            if (!string.IsNullOrEmpty(item))
                colorsMmanager.ChangedValueList(item.Split(',').Select(x => x.Trim()).ToArray());
            
        }

        /// <summary>
        /// Uses a new builder, so defaults set while reading one reader do not carry over into
        /// another.
        /// </summary>
        public static MapModel CreateModel(ICdlReader reader, Action<string> log = null)
        {


            var builder = new GeoObjectBuilder();
            builder.AddFromGeoSqlReader(reader, log);


            return builder.CreateModel();

        }

    }
}
