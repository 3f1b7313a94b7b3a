/*
 * Ties a master grid to a detail area. Each time the master grid's selection changes, the selected
 * rows' key values are collected. They are used to filter a detail table grid along a path of
 * reference columns, or they feed a user widget or a map. A string built from the keys, the
 * connection string and the path records what was last loaded, so a selection change that yields
 * the same string does not reload. The detail grid's query is narrowed in
 * DetailModel_PostProcessSelect. Close detaches the master handlers attached in the constructor.
 */
namespace TeldaVan.Core.GridView
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    using TeldaVan.Core.AppObjects;
    using TeldaVan.Core.Maps;
    using TeldaVan.Core.Project;
    using TeldaVan.Core.ProjectItems;
    using TeldaVan.Core.Relations;
    using TeldaVan.Core.Utility;
    using TeldaVan.Core.Widgets;
    using TeldaVan.Core.Widgets.WidgetMiners;
    using TeldaVan.Core.Widgets.WidgetModels;

    using DbShell.Driver.Common.DmlFramework;
    using DbShell.Driver.Common.Structure;
    using DbShell.Driver.Common.Utility;

    /// <summary>
    /// Implements IWidgetContainer so that a widget model assigned through the Widget setter gets
    /// this object as its Container.
    /// </summary>
    public class MasterDetailContentModel : MasterDetailModelBase, IWidgetContainer
    {
        /// <summary>
        /// Key string from CreateKeysHash for the master selection that was last loaded.
        /// MasterModel_SelectionChanged compares against it to skip reloads; it stays null until
        /// the first load, so any key string differs from it.
        /// </summary>
        private string _loadedMasterKeys;

        private MasterDetailProjectItem _projectItem;

        /// <summary>
        /// Grid for the table at the end of DetailPath, or null when there is no path or its last
        /// step is null; replaced in UpdateTableDataDetailModel and closed in Close.
        /// </summary>
        private TableDataViewModelBase _detailModel;

        private WidgetModel _widget;

        /// <summary>
        /// Lets the user pick a new reference path; enabled while the project item has a FullPath.
        /// </summary>
        public ICommand ChangeCommand { get; private set; }

        public MasterDetailContentModel(TableDataAppObject master, TableDataViewModelBase masterModel, MasterDetailProjectItem projectItem)
            : base(master, masterModel)
        {
            TableDataModel.SelectionChanged += MasterModel_SelectionChanged;
            TableDataModel.PostProcessSelect += MasterModel_PostProcessSelect;
            ChangeCommand = new RelayCommand(p => this.Change(), p => this._projectItem.FullPath != null);
            _projectItem = projectItem;
            // _projectItem must already be assigned here, since DetailPath and every Reload method
            // read it.
            UpdateDetailModel();
            Redisplay();
        }

        /// <summary>
        /// Shows the reference chooser for the current path. On confirmation it stores and saves
        /// the new path, rebuilds the detail grid and notifies bindings; a cancelled dialog or a
        /// null result changes nothing.
        /// </summary>
        private void Change()
        {
            var path = this.DetailPath;
            if (path == null)
            {
                return;
            }

            var model = new ChooseReferenceViewModel(Master, path);
            if (!Injecting.Dialog.ShowChooseReferenceWindow(model) || model.Result == null)
            {
                return;
            }

            this._projectItem.ColumnsPath = model.Result;
            // Saving before the rebuild keeps the stored project item in line with the grid that
            // is about to be built.
            DatabaseProject.Instance.SaveProjectItem(this._projectItem);
            UpdateDetailModel();
            // DetailPath is computed from _projectItem on every read, so bindings only see the new
            // path when told explicitly.
            this.NotifyChanged("DetailPath");
            this.NotifyChanged("Master");
        }

        /// <summary>
        /// Reselecting rows that give the same keys in the same order produces the same string, so
        /// no query or widget reload runs.
        /// </summary>
        private void MasterModel_SelectionChanged(object sender, EventArgs e)
        {
            var keys = GetMasterKeys();
            if (CreateKeysHash(keys) != _loadedMasterKeys)
            {
                ReloadData();
            }
        }

        /// <summary>
        /// Each target is reloaded on its own, because a project item can enable a detail grid and
        /// several widget kinds together.
        /// </summary>
        private void ReloadData()
        {
            if (DetailModel != null)
            {
                DetailModel.ReloadData(true);
            }

            if (_projectItem.UserWidget != null)
            {
                ReloadWidgetData();
            }

            if (_projectItem.IsLatLon)
            {
                ReloadLatLngData();
            }

            // When both IsLatLon and IsSpatial are set, this runs last, so ShowMapData replaces
            // the lat/lon points in the map widget with the spatial objects.
            if (_projectItem.IsSpatial)
            {
                this.ReloadSpatialData();
            }
        }

        /// <summary>
        /// Collects geometries from the spatial column of every selected row and shows them
        /// together on one map. Rows without data, with a null value, or whose text GeometryParser
        /// cannot parse are skipped.
        /// </summary>
        private void ReloadSpatialData()
        {
            // The row is read by the column's result index; -1 when no displayed column matches
            // SpatialName or it has no result index. The indexer below then receives -1.
            int colIndex = TableDataModel.Display.Columns.Find(_ => _.ResultName == _projectItem.SpatialName)?.ResultIndex ?? -1;
            List<GeoObject> objs = new List<GeoObject>();
            foreach (var row in TableDataModel.SelectedRows)
            {
                if (row.Row == null)
                {
                    continue;
                }

                string geoDef = row.Row[colIndex].SafeToString();
                if (geoDef == null)
                {
                    continue;
                }

                // One row's definition can yield several objects, so they are appended as a range
                // rather than one by one.
                List<GeoObject> geo = GeometryParser.TryParseGeometry(geoDef);
                if (geo == null)
                {
                    continue;
                }

                objs.AddRange(geo);
            }

            ShowMapData(objs);
        }

        /// <summary>
        /// Builds a single point object from the latitude and longitude columns of the selected
        /// rows. A row is skipped when either value is missing or fails to parse.
        /// </summary>
        private void ReloadLatLngData()
        {
            int latIndex = TableDataModel.Display.Columns.Find(_ => _.ResultName == _projectItem.LatitudeName)?.ResultIndex ?? -1;
            int lngIndex = TableDataModel.Display.Columns.Find(_ => _.ResultName == _projectItem.LongitudeName)?.ResultIndex ?? -1;
            GeoObject geoObj = new GeoObject { GeoType = GeoObjectType.Points };
            foreach (var row in TableDataModel.SelectedRows)
            {
                if (row.Row == null)
                {
                    continue;
                }

                double lat;
                // Invariant culture with NumberStyles.Float: "52.5" parses as 52.5 in any locale,
                // while "52,5" fails and the row is dropped.
                if (!double.TryParse(row.Row[latIndex].SafeToString() ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lat))
                {
                    continue;
                }

                double lng;
                if (!double.TryParse(row.Row[lngIndex].SafeToString() ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lng))
                {
                    continue;
                }

                geoObj.Points.Add(new GeoPoint(lat, lng));
            }

            // The point object is shown even when no row parsed, which gives a map with no points.
            ShowMapData(new[] { geoObj });
        }

        /// <summary>
        /// Wraps the objects in a new map widget model. An existing map widget takes the new data
        /// through ReplaceData and keeps its container; any other widget, or none, is replaced
        /// through the setter.
        /// </summary>
        private void ShowMapData(IEnumerable<GeoObject> objs)
        {
            var map = new MapModel(objs, null);
            MapWidgetModel model = new MapWidgetModel(new MapCellWidgetMiner(map), map, new List<AppObject>());
            if (Widget is MapWidgetModel)
            {
                Widget.ReplaceData(model);
            }
            else
            {
                Widget = model;
            }

            // Records the current keys so that the next selection change with the same selection
            // does not rebuild the map.
            var keys = GetMasterKeys();
            var hash = CreateKeysHash(keys);
            _loadedMasterKeys = hash;
        }

        /// <summary>
        /// A non-empty path gets a detail table grid; an empty path loads the widget data at once.
        /// </summary>
        private void UpdateDetailModel()
        {
            if (DetailPath.Any())
            {
                UpdateTableDataDetailModel();
            }
            else
            {
                ReloadData();
            }

            NotifyChanged("DetailModel");
        }

        /// <summary>
        /// Wraps the primary-key cell of each selected row as a CellDataAppObject and hands the
        /// list to the user widget's miner, which loads it into this container.
        /// </summary>
        private void ReloadWidgetData()
        {
            var miner = new UserWidgetMiner(_projectItem.UserWidget);
            List<AppObject> objList = new List<AppObject>();
            var col = FindMasterPkColumn();
            // Works only when the master has a single-column primary key that is displayed with
            // both indexes. Otherwise nothing loads and the key string is left as it was, so the
            // next selection change tries again.
            if (col != null && col.ResultIndex != null && col.DisplayIndex != null)
            { 
                foreach (var row in TableDataModel.SelectedRows)
                {
                    if (row.Row == null)
                    {
                        continue;
                    }

                    objList.Add(new CellDataAppObject(row, col.ResultIndex.Value, col.DisplayIndex.Value));
                }

                miner.LoadIntoContainer(this, objList);
                var keys = GetMasterKeys();
                var hash = CreateKeysHash(keys);
                _loadedMasterKeys = hash;
            }
        }

        private void UpdateTableDataDetailModel()
        {
            if (DetailModel != null)
            {
                // The old grid is unhooked first so that its queries are no longer rewritten with
                // this pane's keys.
                DetailModel.PostProcessSelect -= DetailModel_PostProcessSelect;
            }

            var path = DetailPath;
            if (path != null && path.Any())
            {
                if (path.Last() != null)
                {
                    _detailModel = path.Last().ToColumn.TableDataAppObject.CreateTableDataViewModel();
                    // The detail grid shares the master grid's ChangeSetClient.
                    DetailModel.ChangeSetClient = TableDataModel.ChangeSetClient;
                    _detailModel.CollapseMasterDetail();
                }
                else
                {
                    _detailModel = null;
                }
            }

            if (DetailModel != null)
            {
                // Hooking before Redisplay means the first query the new grid runs is already
                // filtered by the master keys.
                DetailModel.PostProcessSelect += DetailModel_PostProcessSelect;
                DetailModel.Redisplay();
            }
        }

        private void MasterModel_PostProcessSelect(DmlfSelect obj)
        {
        }

        /// <summary>
        /// Looks up the master's base table in the related structure and returns the displayed
        /// column matching its primary key, comparing columns by their string form. Returns null
        /// when the table is missing, has no key, has a composite key, or the key column is not
        /// displayed.
        /// </summary>
        private TableDataDisplay.Column FindMasterPkColumn()
        {
            TableInfo tbl = TableDataModel.RelatedStructure.FindTable(TableDataModel.BaseTableName);
            if (tbl == null || tbl.PrimaryKey == null || tbl.PrimaryKey.Columns.Count != 1)
            {
                return null;
            }

            return TableDataModel.Display.Columns.FirstOrDefault(
                    x => x.TableColumn != null && x.TableColumn.ToString() == tbl.PrimaryKey.Columns[0].RefColumn.ToString());
        }

        /// <summary>
        /// Returns the row index that holds the master key. With a path it is the position of the
        /// select column whose name matches the first step's FromColumn; for example, for select
        /// columns Id, Name, CustomerId and FromColumn CustomerId it returns 2. Without a path it
        /// is the primary-key column's ResultIndex, and it is -1 when nothing matches.
        /// </summary>
        private int FindMasterResultIndex()
        {
            if (DetailPath!=null && DetailPath.Any())
            {
                var refCol = DetailPath[0].FromColumn;
                // The null-conditional chain yields a count of 0, which skips the loop when the
                // display or select is missing.
                var count = TableDataModel?.Display?.Select?.Columns?.Count ?? 0;
                for (int i = 0; i < count; i++)
                {
                    // Only plain column references can match; computed result expressions are
                    // passed over.
                    var col = TableDataModel.Display.Select.Columns[i].Expr as DmlfColumnRefExpression;
                    if (col != null && col.Column.ColumnName == refCol.ColumnName)
                    {
                        return i;
                    }
                }     
            }
            else if (TableDataModel.BaseTableName != null)
            {
                var col = FindMasterPkColumn();
                if (col != null)
                {
                    return col.ResultIndex ?? -1;
                }
            }

            return -1;
        }

        /// <summary>
        /// Not a hash but a concatenation. Each key in order is followed by "||", with null written
        /// as "(NULL)"; then come the connection string and, while a detail grid exists, the path
        /// joined with "++". For example, keys 5 and null give "5||(NULL)||" followed by the
        /// connection string, so a different database or path forces a reload.
        /// </summary>
        private string CreateKeysHash(IEnumerable<object> keys)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object key in keys)
            {
                if (key == null)
                {
                    sb.Append("(NULL)");
                }
                else
                {
                    sb.Append(key);
                }

                sb.Append("||");
            }

            sb.Append(DatabaseConnection.Current.FullConnectionString);
            if (DetailModel != null)
            {
                sb.Append(DetailPath.CreateDelimitedText("++"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Takes the value at the master index from each selected row that has data, in selection
        /// order, keeping duplicates. Returns an empty list when the index is not found.
        /// </summary>
        public List<object> GetMasterKeys()
        {
            List<object> keys = new List<object>();
            int index = FindMasterResultIndex();
            if (index < 0)
            {
                return keys;
            }

            foreach (var row in TableDataModel.SelectedRows)
            {
                if (row.Row != null)
                {
                    keys.Add(row.Row[index]);
                }
            }

            return keys;
        }

        /// <summary>
        /// Rewrites the detail grid's select before it runs, restricting it to rows related to the
        /// selected master rows.
        /// </summary>
        private void DetailModel_PostProcessSelect(DmlfSelect obj)
        {
            var path = DetailPath;
            if (path == null)
            {
                return;
            }

            // Keys are read on the UI thread through Dispatcher.Invoke, which waits for the
            // result, so this also works when the select is post-processed on another thread.
            var keys = Application.Current.Dispatcher.Invoke(() => GetMasterKeys(), DispatcherPriority.Normal);
            // Recorded here so that the next selection-change check sees this load as current.
            _loadedMasterKeys = CreateKeysHash(keys);
            // With no keys the select gets a false condition, so an empty master selection gives
            // an empty detail grid rather than an unfiltered one.
            if (keys.Count > 0)
            {
                // The left side is the last step's ToColumn, referenced in the detail query's own
                // source.
                var conditionInList = new DmlfInCondition()
                                          {
                                              LeftExpr =
                                                  new DmlfColumnRefExpression()
                                                      {
                                                          Column =
                                                              new DmlfColumnRef()
                                                                  {
                                                                      ColumnName
                                                                          =
                                                                      path.Last()
                                                                          .ToColumn
                                                                          .ColumnName,
                                                                      Source
                                                                          =
                                                                      obj
                                                                          .SingleFrom
                                                                          .Source
                                                                  }
                                                      }
                                          };
                // With a single step the detail column is compared with the keys directly; for
                // example, keys 1 and 2 give ToColumn IN (1, 2).
                if (path.Count == 1)
                {
                    conditionInList.RightExpr = new DmlfLiteralListExpression()
                                                    {
                                                        Values =
                                                            keys
                                                    };
                }
                else
                {
                    // With a longer path, a sub-select walks from the step before the last back to
                    // the first step, aliasing each table as MASTER_SOURCE_i. Its result is the
                    // set of values the detail column must match.
                    DmlfSelect select = new DmlfSelect();
                    DmlfSource lastSource = null;
                    ColumnAppObject lastColumn = null;

                    DmlfSource currentSource = null;
                    // For a three-step path, i is 1 and then 0. The table of step 1's ToColumn
                    // becomes the FROM, and the table of step 0's ToColumn is inner-joined to it.
                    for (int i = path.Count - 2; i >= 0; i--)
                    {
                        var column = path[i].ToColumn;
                        DmlfSource currentRefSource =
                            column.TableDataAppObject.CreateDmlfSource("MASTER_SOURCE_" + i);

                        if (lastSource == null)
                        {
                            select.SingleFrom.Source = currentRefSource;
                            currentSource = currentRefSource;
                        }
                        else
                        {
                            // The join column in the newly added table is found through the
                            // previous column's FactorClass; the join is then previous column =
                            // that column.
                            var slaveKey = lastColumn.FactorClass.ColumnOf(column.TableDataAppObject);
                            var relation = new DmlfRelation()
                                               {
                                                   Reference
                                                       =
                                                       currentRefSource,
                                                   JoinType
                                                       =
                                                       DmlfJoinType
                                                       .
                                                       Inner
                                               };
                            relation.Conditions.Add(
                                new DmlfEqualCondition()
                                    {
                                        LeftExpr =
                                            new DmlfColumnRefExpression()
                                                {
                                                    Column =
                                                        new DmlfColumnRef()
                                                            {
                                                                ColumnName =
                                                                    lastColumn.ColumnName,
                                                                Source
                                                                    =
                                                                    lastSource
                                                            }
                                                }
                                    ,
                                        RightExpr =
                                            new DmlfColumnRefExpression()
                                                {
                                                    Column =
                                                        new DmlfColumnRef()
                                                            {
                                                                ColumnName =
                                                                    slaveKey
                                                                        .
                                                                        ColumnName,
                                                                Source
                                                                    =
                                                                    currentRefSource
                                                            }
                                                }
                                    });
                            select.SingleFrom.Relations.Add(relation);
                        }

                        // After the loop, lastSource and lastColumn refer to step 0's ToColumn,
                        // which the WHERE compares with the keys, while currentSource stays the
                        // FROM table.
                        lastSource = currentRefSource;
                        lastColumn = column;
                    }

                    // The sub-select returns the last step's FromColumn, read from the FROM table.
                    var refcolumn = path.Last().FromColumn;
                    select.Columns.Add(
                        new DmlfResultField()
                            {
                                Expr =
                                    new DmlfColumnRefExpression()
                                        {
                                            Column =
                                                new DmlfColumnRef()
                                                    {
                                                        Source =
                                                            currentSource
                                                        ,
                                                        ColumnName =
                                                            refcolumn
                                                            .
                                                            ColumnName
                                                    }
                                        }
                            });
                    select.Where = new DmlfWhere
                                       {
                                           Condition =
                                               new DmlfInCondition
                                                   {
                                                       LeftExpr =
                                                           new DmlfColumnRefExpression()
                                                               {
                                                                   Column =
                                                                       new DmlfColumnRef()
                                                                           {
                                                                               Source
                                                                                   =
                                                                                   lastSource
                                                                                   ,
                                                                               ColumnName
                                                                                   =
                                                                                   lastColumn
                                                                                   .
                                                                                   ColumnName
                                                                           }
                                                               },
                                                       RightExpr =
                                                           new
                                                           DmlfLiteralListExpression
                                                               {
                                                                   Values =
                                                                       keys
                                                               }
                                                   }
                                       };

                    conditionInList.RightExpr = new DmlfSubSelectExpression()
                                                    {
                                                        Select =
                                                            select
                                                    };
                }

                // Added with AND, so the filters the grid already has still apply.
                obj.AddAndCondition(conditionInList);
            }
            else
            {
                // no records
                obj.AddAndCondition(new DmlfFalseCondition());
            }
        }

        public void Redisplay()
        {
            if (DetailModel != null)
            {
                DetailModel.Redisplay();
            }
        }

        public TableDataViewModelBase DetailModel
        {
            get
            {
                return _detailModel;
            }
        }

        /// <summary>
        /// Moves Container ownership: the old widget is detached before the new one is attached,
        /// and bindings are notified.
        /// </summary>
        public WidgetModel Widget
        {
            get
            {
                return _widget;
            }
            set
            {
                if (_widget != null)
                {
                    _widget.Container = null;
                }

                _widget = value;

                if (_widget != null)
                {
                    _widget.Container = this;
                }

                NotifyChanged("Widget");
            }
        }

        public DateTime? LoadingWidgetTimestamp { get; set; }

        /// <summary>
        /// Returns a new copy on each read, so callers can change the list without altering the
        /// project item's stored path.
        /// </summary>
        public List<ReferenceColumnModel> DetailPath
        {
            get { return new List<ReferenceColumnModel>(_projectItem.ColumnsPath); }
        }

        /// <summary>
        /// Detaches the master grid handlers and closes the detail grid; the current widget stays
        /// assigned.
        /// </summary>
        public void Close()
        {
            TableDataModel.SelectionChanged -= MasterModel_SelectionChanged;
            TableDataModel.PostProcessSelect -= MasterModel_PostProcessSelect;
            if (_detailModel != null)
            {
                _detailModel.Close();
                _detailModel = null;
            }
        }

        public bool IsTableDataVisible
        {
            get
            {
                return DetailModel != null;
            }
        }

        /// <summary>
        /// True under the same three conditions that make ReloadData load widget data.
        /// </summary>
        public bool IsWidgetVisible
        {
            get
            {
                return this._projectItem.UserWidget != null || this._projectItem.IsLatLon || this._projectItem.IsSpatial;
            }
        }

        /// <summary>
        /// Checks in the same order as ReloadData: a user widget first, then lat/lon, then spatial.
        /// </summary>
        public string WidgetName
        {
            get
            {
                if (this._projectItem.UserWidget != null)
                {
                    return this._projectItem.UserWidget.Name;
                }

                if (this._projectItem.IsLatLon)
                {
                    return "Latitude/Longitude";
                }

                if (this._projectItem.IsSpatial)
                {
                    return $"GEO ({this._projectItem.SpatialName})";
                }

                return null;
            }
        }

        public string WidgetImage
        {
            get
            {
                if (this._projectItem.UserWidget != null)
                {
                    return this._projectItem.UserWidget.WidgetImage;
                }

                if (this._projectItem.IsLatLon || this._projectItem.IsSpatial)
                {
                    return "/Images/map_small.png";
                }

                return null;
            }
        }
    }
}
