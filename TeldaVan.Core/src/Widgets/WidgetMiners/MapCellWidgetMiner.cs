/*
 * Builds a map widget from the globally selected cells. Cells that hold text are parsed as
 * geometry, and numeric cells in latitude or longitude columns are paired into points by their row
 * key. LoadDataCore first uses any model or error message passed to the constructor and then
 * clears it, so later loads always build a fresh model from the selection through GetMapModel.
 * Latitude and longitude columns are recognised only when the "advanced_map" licence feature is
 * present.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Maps;
using TeldaVan.Core.Project;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetModels;
using DbShell.Driver.Common.CommonDataLayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
    public class MapCellWidgetMiner : WidgetMinerBase
    {
        /// <summary>
        /// Both fields are used up by the next LoadDataCore call, which sets them back to null.
        /// </summary>
        MapModel _model;
        string _errorMessage;

        public MapCellWidgetMiner(MapModel model)
        {
            _model = model;
        }

        public MapCellWidgetMiner(string errorMessage)
        {
            _errorMessage = errorMessage;
        }

        static bool IsLongitude(string colName, double value)
        {
            // Without the licence feature no column counts as latitude, so numeric cells give no
            // points and only geometry strings can produce a map.
            if (!Licensing.HasFeature("advanced_map")) return false;
            return String.Compare(colName, "longitude", StringComparison.OrdinalIgnoreCase) == 0;
        }

        static bool IsLatitude(string colName, double value)
        {
            if (!Licensing.HasFeature("advanced_map")) return false;
            return String.Compare(colName, "latitude", StringComparison.OrdinalIgnoreCase) == 0;
        }

        public override Task<WidgetModel> LoadDataCore(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
        {
            // The message is cleared before returning, so only the first load shows this error and
            // the next load goes on to build a map.
            if (_errorMessage != null)
            {
                var _em = _errorMessage;
                _errorMessage = null;
                return Task.FromResult<WidgetModel>(new ErrorWidgetModel(this, _em, appobjs));
            }
            else
            {
                // A preset model is used only once; every later load rebuilds from the selection.
                var model = _model;
                _model = null;
                if (model == null)
                {
                    model = GetMapModel(appobjs);
                }

                // A null model means no geometry was parsed and no latitude/longitude pair was
                // completed.
                if (model == null)
                {
                    return Task.FromResult<WidgetModel>(new ErrorWidgetModel(this, "No map data available", appobjs));
                }
                return Task.FromResult<WidgetModel>(new MapWidgetModel(this, model, appobjs));
            }
        }



        public override string GroupName => "Cell data";
        public override string Image => "/Images/map_small.png";
        public override string Title => "Map";

        /// <summary>
        /// GetMapModel fills ErrorMessage only when latitude or longitude values were found but no
        /// objects resulted.
        /// </summary>
        public class GetMapModelExtraInfo
        {
            public string ErrorMessage;
        }

        public static MapModel GetMapModel(List<AppObject> items, GetMapModelExtraInfo info = null)
        {
            List<GeoObject> objects = new List<GeoObject>();
            // One holder is reused for every cell; each GetData call overwrites its contents.
            var holder = new CdlValueHolder();

            Dictionary<string, double> foundLatitudes = new Dictionary<string, double>();
            Dictionary<string, double> foundLongitudes = new Dictionary<string, double>();
            Dictionary<string, CellDataAppObject> foundAppObjects = new Dictionary<string, CellDataAppObject>();

            foreach (var u in GlobalAppObjectSelection.Items)
            {
                var cellObj = u as CellDataAppObject;
                if (cellObj == null) continue;
                cellObj.GetData(holder);
                var tp = holder.GetFieldType();
                // Only Float, Double and Decimal cells are read as coordinates; Decimal values are
                // cast to double.
                if (tp == TypeStorage.Float || tp == TypeStorage.Double || tp == TypeStorage.Decimal)
                {
                    var colName = cellObj.ColumnName;
                    if (colName == null) continue;
                    double dbl = 0;
                    if (tp == TypeStorage.Float)
                        dbl = holder.GetFloat();
                    if (tp == TypeStorage.Double)
                        dbl = holder.GetDouble();
                    if (tp == TypeStorage.Decimal)
                        dbl = (double)holder.GetDecimal();

                    if (IsLatitude(colName, dbl))
                    {
                        // A row is keyed by its primary key text, or else by its row index; cells
                        // with neither are dropped. The latitude and longitude cells of one row
                        // share the key, e.g. key "7" with 50.1 and 14.4.
                        var pk = cellObj.PrimaryKeyText;

                        if (pk == null)
                        {
                            if (cellObj.RowIndex != null)
                                pk = cellObj.RowIndex.ToString();
                        }

                        if (pk != null)
                        {
                            // If two selected cells have the same key, the later one overwrites
                            // the earlier.
                            foundLatitudes[pk] = dbl;
                            foundAppObjects[pk] = cellObj;
                        }
                    }
                    if (IsLongitude(colName, dbl))
                    {
                        var pk = cellObj.PrimaryKeyText;

                        if (pk == null)
                        {
                            if (cellObj.RowIndex != null)
                                pk = cellObj.RowIndex.ToString();
                        }

                        if (pk != null)
                        {
                            foundLongitudes[pk] = dbl;
                        }
                    }
                }
            }

            objects = new List<GeoObject>();
            #region Load cell geometry
            // A second pass over the same selection parses string cells as geometry; a null result
            // or an exception skips that cell.
            foreach (var u in GlobalAppObjectSelection.Items)
            {
                var cellObj = u as CellDataAppObject;
                if (cellObj == null) continue;
                cellObj.GetData(holder);
                if (holder.GetFieldType() == TypeStorage.String)
                {
                    try
                    {
                        var res = GeometryParser.TryParseGeometry(holder.GetString());
                        if (res == null) continue;
                        objects.AddRange(res);
                    }
                    catch
                    {

                    }

                }
            }
            #endregion
            #region Load latitudes/longitudes
            if (foundLatitudes.Count > 0 || foundLongitudes.Count > 0)
            {
                Dictionary<string, GeoPoint> dict = new Dictionary<string, GeoPoint>();

                // Each latitude key gets a point that carries all of that row's loaded values as
                // info entries.
                foreach (var lat in foundLatitudes)
                {
                    dict[lat.Key] = new GeoPoint()
                    {
                        Latitude = lat.Value,
                    };

                    foreach (var tg in foundAppObjects[lat.Key].LoadedData)
                    {
                        dict[lat.Key].InfoData.Add(new GeoInfoValue()
                        {
                            Name = tg.Name,
                            Value = tg.Value
                        });
                    }
                }

                foreach (var lon in foundLongitudes)
                {
                    // A longitude with no matching latitude is ignored, and a latitude with no
                    // longitude is never added to the objects.
                    if (dict.ContainsKey(lon.Key))
                    {
                        dict[lon.Key].Longitude = lon.Value;
                        // If parsed geometry already filled the list, the points are appended to
                        // objects[0], whatever its GeoType.
                        if (objects.Count == 0)
                        {
                            objects.Add(new GeoObject()
                            {
                                GeoType = GeoObjectType.Points,
                            });
                        }
                        objects[0].Points.Add(dict[lon.Key]);
                    }
                }

                // This message is set only when latitude or longitude data was found.
                if (info != null && !objects.Any())
                {
                    info.ErrorMessage = "No map dta available";
                }

            }
            #endregion
            // An empty list gives null rather than an empty map.
            if (objects.Any())
                return new MapModel(objects);
            return null;
        }

        public override bool AllowMultiple => true;
    }
}
