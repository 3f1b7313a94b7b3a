/*
 * Runs the SQL query of a user-defined widget against the selected objects and turns the result
 * into a map, grid or properties model, as the definition's widget type directs. The definition
 * comes either from a saved project item or from an open designer. The constructor used decides
 * which one, and it also fixes the title and whether log messages reach the designer. LoadDataCore
 * filters the selection and, on a worker thread, builds each item's SQL from the item's
 * initialization script, the parameter initializations and the query. It executes that SQL and
 * reads the result. Map results from several items are merged, and the parameters are attached to
 * the finished model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Maps;
using TeldaVan.Core.Project;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetModels;
using DbShell.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Sqlite;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
    public class UserWidgetMiner : WidgetMinerBase
    {
        /// <summary>
        /// Set only by the project-item constructor. While it is null, the title reads "(unsaved)"
        /// and the Design menu is hidden.
        /// </summary>
        private UserWidgetProjectItem _projectItem;
        /// <summary>
        /// Set only by the designer constructor. It supplies the definition when there is no
        /// project item, and it receives log messages through DispatchInfo.
        /// </summary>
        private WidgetDesignerModel _designer;

        public override string GroupName
        {
            get { return "User widgets"; }
        }

        public override string Title
        {
            get
            {
                if (_projectItem == null)
                {
                    return "(unsaved)";
                }

                return _projectItem.DisplayName;
            }
        }

        public override string Image
        {
            get { return Definition.Image; }
        }

        public UserWidgetMiner(UserWidgetProjectItem projectItem)
        {
            _projectItem = projectItem;
        }

        public UserWidgetMiner(WidgetDesignerModel designer)
        {
            _designer = designer;
        }

        [PopupMenuVisible("Design")]
        public bool DesignWidgetVisible()
        {
            return _projectItem != null;
        }

        [PopupMenu("Design", ImageName = "/Images/designersmall.png")]
        public void DesignWidget()
        {
            if (_projectItem == null)
            {
                return;
            }

            // Opens the saved item in a designer and previews it against the current global
            // selection, so the preview shows data for what the user has selected.
            var designer = (WidgetDesignerModel)MainWindowModel.Instance.OpenContentProjectItem(_projectItem, new WidgetDesignerModel());
            designer.PreviewAppObjects = GlobalAppObjectSelection.Items;
            designer.RefreshPreview();
        }

        /// <summary>
        /// Returns null when the definition has no query or the item supplies no initialization
        /// SQL, and CallLoadItemsCore then skips that item. The text is joined in order: item
        /// initialization, then each parameter's initialization SQL, then a newline and the query
        /// with script variables replaced.
        /// </summary>
        public string GetQuery(AppObject item, List<WidgetParameterValue> parameters)
        {
            string query = Definition.Query;
            if (query == null)
            {
                return null;
            }

            query = DatabaseConnection.ReplaceScriptVariables(query);

            var sql = item.GetUserWidgetSqlInitialization();
            if (sql == null)
            {
                return null;
            }

            if (parameters != null)
            {
                foreach (var par in parameters)
                {
                    // An empty mandatory parameter throws, which aborts the whole load rather than
                    // skipping the item.
                    if (string.IsNullOrEmpty(par.Value) && par.Definition.Mandatory)
                    {
                        throw new Exception("Value of mandatory parameter " + par.Definition.Name + " is not defined");
                    }
                    sql += par.GetInitSql(";");
                }
            }

            return sql + "\n" + query;
        }

        /// <summary>
        /// Builds a value for every parameter in the definition. The cached value is found under a
        /// key made from the parameter and the targets' cache keys joined by "|". For example, map
        /// targets with keys a and b give "a|b". If nothing is cached, the parameter's default is
        /// used. Returns null when the selection does not qualify.
        /// </summary>
        public override List<WidgetParameterValue> GetCachedParameters(List<AppObject> appobjs)
        {
            var list = ExtractWidgetAppObject(appobjs);
            if (list == null)
            {
                return null;
            }

            var avail = new List<WidgetParameterValue>();
            foreach (var par in Definition.Parameters)
            {
                var p = new WidgetParameterValue(par);
                var key = par.GetCacheKey(list.Select(x => x.UserWidgetTargetCacheKey).CreateDelimitedText("|"));
                var cached = DatabaseProject.Instance.KeyValueCache[key];
                p.Value = cached ?? par.DefaultValue;
                p.EnsureValue();
                avail.Add(p);
            }

            return avail;
        }

        /// <summary>
        /// Drops cell-data objects whose content is still deferred. Returns null when nothing
        /// remains, or when a non-map widget is left with more than one object. For example, two
        /// tables selected for a grid widget yield null, while a map widget accepts both.
        /// </summary>
        private List<AppObject> ExtractWidgetAppObject(List<AppObject> appobjs)
        {
            var list = new List<AppObject>();
            foreach (var item in appobjs)
            {
                var cellData = item as CellDataAppObject;
                if (cellData != null && cellData.HasAsyncData)
                {
                    continue;
                }

                list.Add(item);
            }

            if (!list.Any())
            {
                return null;
            }

            if (Definition.WidgetType != WidgetType.Map && list.Count != 1)
            {
                return null;
            }

            return list;
        }

        public override async Task<WidgetModel> LoadDataCore(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
        {
            var items = ExtractWidgetAppObject(appobjs);
            if (items == null)
            {
                return null;
            }

            // The query and the reading of its results run on a worker thread through Task.Run.
            return await Task.Run(() => CallLoadItems(items, parameters, appobjs));
        }

        /// <summary>
        /// Backs the detached map window. It uses the override list when one is given, otherwise
        /// the global selection, and it takes the parameters from the cache. It throws "Invalid
        /// model" when the selection does not qualify or the load does not produce a map.
        /// </summary>
        private MapModel CallLoadCurrentMap(List<AppObject> appObjectListOverride)
        {
            var items = ExtractWidgetAppObject(appObjectListOverride ?? GlobalAppObjectSelection.Items);
            if (items == null)
            {
                throw new Exception("Invalid model");
            }

            var model = CallLoadItems(items, GetCachedParameters(appObjectListOverride ?? GlobalAppObjectSelection.Items), appObjectListOverride ?? GlobalAppObjectSelection.Items) as MapWidgetModel;
            if (model != null)
            {
                return model.MapModel;
            }

            throw new Exception("Invalid model");
        }

        /// <summary>
        /// Wraps the core load and attaches the parameter list to the resulting model, pointing
        /// each parameter back at that model.
        /// </summary>
        protected WidgetModel CallLoadItems(List<AppObject> items, List<WidgetParameterValue> parameters, List<AppObject> appobjs)
        {
            var widget = CallLoadItemsCore(items, parameters, appobjs);
            if (widget == null)
            {
                return null;
            }

            widget.Parameters = parameters;
            if (widget.Parameters != null)
            {
                widget.Parameters.ForEach(x => x.Widget = widget);
            }

            return widget;
        }

        protected WidgetModel CallLoadItemsCore(List<AppObject> items, List<WidgetParameterValue> parameters, List<AppObject> appobjs)
        {
            MapModel mapModel = null;

            foreach (var item in items)
            {
                var query = GetQuery(item, parameters);
                if (query == null)
                {
                    continue;
                }

                // The assembled script goes through SqlProlog.Preprocess before it is executed.
                query = SqlProlog.Preprocess(query);
                var database = DatabaseConnection.CurrentFactory;
                var da = database.CreateDataAdapter();

                // Every item's query runs on the connection of the first object in the unfiltered
                // selection list.
                using (var conn = DatabaseConnection.GetConnection(appobjs[0].Connection).OpenConnection())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        using (var reader = cmd.ExecuteReader())
                        using (var cdlReader = da.AdaptReader(reader, false))
                        {
                            // A map keeps looping and merges each item's result into the running
                            // model. Grid and properties return on the first item that yields a
                            // query, and non-map widgets have only one item in any case.
                            switch (Definition.WidgetType)
                            {
                                case WidgetType.Map:
                                    mapModel = MapModel.Merge(mapModel, LoadMap(cdlReader));
                                    break;
                                case WidgetType.Grid:
                                    var resultInfo = reader.GetQueryResultInfo();
                                    return new GridWidgetModel(this, LoadGrid(cdlReader, resultInfo, DispatchInfo), appobjs);
                                case WidgetType.Properties:
                                    return new PropertiesWidgetModel(this, LoadPropertiesModel(item, cdlReader, DispatchInfo), appobjs);
                            }
                        }
                    }
                }
            }

            // Null when no map was built, for example when every item's query was skipped.
            if (mapModel != null)
            {
                return new MapWidgetModel(this, mapModel, appobjs);
            }

            return null;
        }

        /// <summary>
        /// Copies every row of the current result set into SQLite-backed storage that feeds a
        /// paging grid model. It throws when the reader has no structure, meaning no result set.
        /// Flush runs after the last write and before the model is returned.
        /// </summary>
        public static SqliteStoragePagingModel LoadGrid(ICdlReader cdlReader, QueryResultInfo resultInfo, Action<string> log = null)
        {
            if (cdlReader.Structure == null)
            {
                throw new Exception("Query does not return any rows");
            }

            var storage = new SqliteStorage(cdlReader.Structure);
            var model = new SqliteStoragePagingModel(storage, null, resultInfo, null);
            model.IsColumnManagerVisible = false;

            int count = 0;
            while (cdlReader.Read())
            {
                storage.Write(cdlReader);
                count++;
            }

            storage.Flush();
            if (log != null) log(string.Format("Readed {0} grid rows", count));
            return model;
        }

        /// <summary>
        /// Null becomes "(NULL)". A DateTime uses the sortable "s" pattern with the T swapped for a
        /// space, so yyyy-MM-ddTHH:mm:ss becomes yyyy-MM-dd HH:mm:ss. Every other value uses its
        /// ToString.
        /// </summary>
        private static string FormatValue(object value)
        {
            if (value == null)
            {
                return "(NULL)";
            }

            var dt = value as DateTime?;
            if (dt != null)
            {
                return dt.Value.ToString("s").Replace("T", " ");
            }

            return value.ToString();
        }

        /// <summary>
        /// Walks all result sets in order and treats each one in one of three ways. A single-column
        /// SetGroup set changes the default group for the sets that follow. A Name/Value set,
        /// optionally with Group, becomes one property per row. Any other set becomes one property
        /// per cell, named after its column. More than 1000 properties in total, counted across all
        /// sets, throws.
        /// </summary>
        public static List<PropertiesWidgetModel.Item> LoadPropertiesModel(AppObject item, ICdlReader reader, Action<string> log = null)
        {
            var group = "Default";

            var list = new List<PropertiesWidgetModel.Item>();
            do
            {
                // Inside a do-while, continue jumps to the NextResult test, so a SetGroup set
                // moves straight on to the next result set.
                if (TestSetDefault(reader, "SetGroup", x => { group = x; }, log))
                {
                    continue;
                }

                var structure = reader.Structure;
                // Matches exactly the columns Name and Value, or Name, Value and Group. Columns
                // Name, Value and Extra fall to the other branch instead and give three properties
                // per row.
                if (structure.Columns.Any(x => x.Name == "Name") &&
                    structure.Columns.Any(x => x.Name == "Value") && 
                    (structure.Columns.Count == 2 || structure.Columns.Any(x => x.Name == "Group") && structure.Columns.Count == 3))
                {
                    var idxValue = reader.GetOrdinal("Value");

                    int count = 0;
                    while (reader.Read())
                    {
                        var name = reader.SafeString("Name");
                        var value = FormatValue(reader.GetValue(idxValue));
                        var grp = reader.SafeString("Group");

                        // A non-null Group value in the row overrides the current default group
                        // for that row alone.
                        list.Add(new PropertiesWidgetModel.Item(item.UserWidgetTargetCacheKey){ Name = name, Value = value, Group = grp ?? group });
                        count++;

                        if (list.Count > 1000)
                        {
                            throw new Exception("Too large properties grid");
                        }
                    }

                    if (log != null)
                    {
                        log(string.Format("Readed {0} values from name-value collection", count));
                    }
                }
                else
                {
                    int count = 0;
                    int rows = 0;
                    while (reader.Read())
                    {
                        rows++;
                        for (int i = 0; i < structure.Columns.Count; i++)
                        {
                            var name = structure.Columns[i].Name;
                            var value = FormatValue(reader.GetValue(i));
                            list.Add(new PropertiesWidgetModel.Item(item.UserWidgetTargetCacheKey) { Name = name, Value = value, Group = group });
                            count++;

                            if (list.Count > 1000)
                            {
                                throw new Exception("Too large properties grid");
                            }
                        }
                    }

                    if (log != null)
                    {
                        log(string.Format("Readed {0} values (originally {1} rows) from regular result set", count, rows));
                    }
                }
            }
            while (reader.NextResult());

            return list;
        }

        /// <summary>
        /// Log messages reach only a designer-backed miner and are dropped for a miner built from a
        /// project item.
        /// </summary>
        private void DispatchInfo(string obj)
        {
            if (_designer != null)
            {
                _designer.DispatchLogInfo(obj);
            }
        }

        /// <summary>
        /// Returns true when the set has exactly one column whose name matches, ignoring case. Only
        /// the first row is read and handed to the callback. An empty matching set still returns
        /// true, so the caller skips it without changing anything.
        /// </summary>
        public static bool TestSetDefault(ICdlReader reader, string name, Action<string> call, Action<string> log)
        {
            var structure = reader.Structure;
            if (structure.ColumnCount == 1 && string.Compare(structure.Columns[0].Name, name, StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (reader.Read())
                {
                    var group = reader.SafeString(0);
                    call(group);
                    if (log != null) log(string.Format("Setting default {0}={1}", name, group));
                }

                return true;
            }

            return false;
        }

        private MapModel LoadMap(ICdlReader reader)
        {
            return GeoObjectBuilder.CreateModel(reader, DispatchInfo);
        }

        public override void OpenDetailDetachedCore(List<AppObject> appObjectListOverride)
        {
            // A map widget opens in a new map window that loads its content through
            // CallLoadCurrentMap. Every other widget type uses the base behaviour.
            if (Definition.WidgetType == WidgetType.Map)
            {
                var map = new MapViewModel();
                map.LoadAsync(() => CallLoadCurrentMap(appObjectListOverride));
                MainWindowModel.Instance.NewMapWindow(map);
                return;
            }

            base.OpenDetailDetachedCore(appObjectListOverride);
        }

        /// <summary>
        /// The project item takes precedence over the designer. The result is null only if neither
        /// was supplied.
        /// </summary>
        private UserWidgetDefinition Definition
        {
            get
            {
                if (_projectItem != null)
                {
                    return _projectItem.Definition;
                }

                if (_designer != null)
                {
                    return _designer.Widget;
                }

                return null;
            }
        }
    }
}
