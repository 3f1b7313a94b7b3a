/*
 * Holds the rows of one table display for FastWpfGrid views and reads them page by page, either
 * from the database through the display's select or from a local SQLite storage. Setting Display
 * re-applies the stored filters, rebuilds the column models, recompiles the change set and drops
 * cached rows. DataViewChanged then bumps _loadVersion and either counts rows on a worker thread
 * or builds a filtered and sorted in-memory view of the storage. The function from GetLoadPageFunc
 * reads each page and repeats the read until no reload happened meanwhile, then lays the compiled
 * change set over the page. Edits, deletes and inserts go to the change set, with inserted rows
 * kept apart in _addedRows, and every attached grid in _grids is told of refreshes, column
 * arrangement and appended rows.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using DbShell.Common;
using DbShell.DataSet.DataSetModels;
using DbShell.Driver.Common.ChangeSet;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Sqlite;
using FastWpfGrid;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;

namespace TeldaVan.Core.GridView
{
    /// <summary>
    /// Data grid document: rows are read page by page, from the database through the display's
    /// select or from a local SQLite storage; it keeps the filters, sort, column arrangement,
    /// selection, search, highlighting, master/detail panel and the grid's edits (through the
    /// change set) of one table, view or result.
    /// </summary>
    public abstract partial class TableDataViewModelBase
    {
        /// <summary>
        /// One logger shared by all instances; the load errors below log through it with their own
        /// message codes.
        /// </summary>
        static readonly ILog _log = LogManager.GetLogger(typeof(TableDataViewModelBase));

        /// <summary>
        /// Command parameter of the link block in a cell; the grid hands it back to HandleCommand.
        /// </summary>
        public static readonly object OpenLinkCommandObject = new object();

        /// <summary>
        /// Null until Display is set; many members return early, return null or report zero columns
        /// or rows while it is null.
        /// </summary>
        TableDataDisplay _display;
        /// <summary>
        /// Connection from the constructor or the DataConnection setter; when null, DataConnection
        /// falls back to the document's own connection.
        /// </summary>
        DatabaseConnectionBase _dataConnection;
        /// <summary>
        /// A non-null value switches Mode to Storage, so pages, filters and sort then work on this
        /// storage even when a connection exists; DisposeOfflineContent disposes it only when
        /// _ownsOfflineData is set.
        /// </summary>
        protected SqliteStorage _fileData;
        /// <summary>
        /// When set, GetCell turns a grid column position into that column's ResultIndex, so cells
        /// are addressed by their data index rather than their grid position.
        /// </summary>
        internal TableColumnAppObject[] _originalColumns;

        /// <summary>
        /// Rows per page: page p covers rows p*100 to p*100+99, so row 250 lies on page 2. The SQL
        /// paging clauses, the storage reads and Search all derive page numbers from this value.
        /// </summary>
        readonly int _pageSize = 100;
        /// <summary>
        /// Null while the database count is still running; RowsText then shows the counting text.
        /// Rows at or past this count are inserted rows, and their headers are tinted.
        /// </summary>
        int? _rowCount;
        /// <summary>
        /// Loaded pages by page index; ResetData clears them, and ApplyChangeSet re-applies the
        /// change set to every page in it.
        /// </summary>
        readonly Dictionary<int, TableDataModelPage> _pages = new Dictionary<int, TableDataModelPage>();
        /// <summary>
        /// Pages being read; Search polls this list and waits until a page it needs has finished
        /// loading elsewhere.
        /// </summary>
        readonly List<int> _loadingPages = new List<int>();
        readonly ConcurrentDictionary<int, bool> _canceledLoadingPages = new ConcurrentDictionary<int, bool>();
        /// <summary>
        /// Commands that are executing, by page; an entry exists only while that page's reader is
        /// read. It is locked on every access because page readers run off the calling thread.
        /// </summary>
        readonly Dictionary<int, DbCommand> _loadingPageCommands = new Dictionary<int, DbCommand>();
        /// <summary>
        /// Row wrappers by row index; ResetData clears them all, and LoadAddedRows drops those at
        /// or past the row count.
        /// </summary>
        readonly Dictionary<int, CdlRowWrapper> _rowWrappers = new Dictionary<int, CdlRowWrapper>();
        /// <summary>
        /// Cleared together with the pages by ResetData.
        /// </summary>
        readonly List<CdlRowWrapper> _rowsToRefresh = new List<CdlRowWrapper>();
        /// <summary>
        /// Attached grid views; every notification loop iterates over a ToList copy, so a grid may
        /// attach or detach while being notified.
        /// </summary>
        readonly List<IFastGridView> _grids = new List<IFastGridView>();
        /// <summary>
        /// Rows inserted through the change set, stored in a table of columns c0, c1, and so on;
        /// null when the change set has no inserts for the base table.
        /// </summary>
        CdlTable _addedRows;
        /// <summary>
        /// Error of the last count, filter or offline load; ResetData clears it, and SetLoadStatus
        /// shows its message in the status bar.
        /// </summary>
        Exception _dataError;
        /// <summary>
        /// Bumped by every reload; a page read for an older version is read again.
        /// </summary>
        volatile int _loadVersion;
        /// <summary>
        /// Set once a grid asks for data; after that, a new Display or ReloadData(false) reloads at
        /// once instead of waiting for WantData.
        /// </summary>
        bool _wantData;
        /// <summary>
        /// True from the start of a reload until ResetData or Close; while true, WantData does not
        /// load again.
        /// </summary>
        bool _dataLoaded;
        /// <summary>
        /// Filtered or sorted rows of the storage (null: all rows in stored order).
        /// </summary>
        List<object[]> _storageView;
        /// <summary>
        /// Storage that the current view was built from; LoadAddedStorageData compares it with
        /// _fileData to detect a replaced storage.
        /// </summary>
        SqliteStorage _shownStorage;

        int? _checkedKeyIndex;
        /// <summary>
        /// Grid column filters keyed by unique column path; entries for paths the display lacks are
        /// kept and re-applied once a display has those columns again.
        /// </summary>
        readonly Dictionary<string, FilterItem> _columnFilters = new Dictionary<string, FilterItem>();
        /// <summary>
        /// Filters for the offline copy, also keyed by path; the Display setter re-parses them
        /// together with the column filters.
        /// </summary>
        readonly Dictionary<string, FilterItem> _emphasizedFilters = new Dictionary<string, FilterItem>();
        bool _changedFilter;
        string _sqlFilter;
        bool _useSqlFilter;
        /// <summary>
        /// Unique path of the sorted column; BuildStorageView sorts the storage only when this path
        /// names a column with a ResultIndex.
        /// </summary>
        string _currentSortPath;
        bool _currentSortDesc;
        /// <summary>
        /// Null means the offline copy has no sort of its own, which NoEmphasisedSort reports.
        /// </summary>
        string _emphasisedSortPath;
        bool _emphasisedSortDesc;

        /// <summary>
        /// Null while there is no display; otherwise one model per display column, reordered
        /// whenever the columns are arranged.
        /// </summary>
        List<DisplayColumnModel> _displayColumns;
        /// <summary>
        /// Paths of frozen columns; they survive a display change because the Display setter passes
        /// them to Arrange and freezes the matching new models.
        /// </summary>
        readonly HashSet<string> _frozenColumns = new HashSet<string>();
        /// <summary>
        /// Paths of columns whose cells may show several lines, keyed by unique path so the setting
        /// follows the column when it moves.
        /// </summary>
        readonly HashSet<string> _multiLineColumns = new HashSet<string>();
        bool _isColumnManagerVisible;

        bool _useOffline;
        bool _ownsOfflineData;
        bool _isLoadingOfflineContent;
        volatile bool _isStoppedLoadingOfflineContent;
        bool _loadedOffline;
        bool _isOfflineRowsLimit = true;
        int _offlineRows = 100000;
        bool _isIgnoringLocks = true;
        bool _offlineContentObsolete;

        string _statusText;
        bool _isSearching;
        /// <summary>
        /// Volatile because StopSearch sets it while Search is awaiting; both of Search's loops
        /// check it on every pass.
        /// </summary>
        volatile bool _stopSearch;

        MasterDetailModelBase _masterDetail;
        /// <summary>
        /// Keeps the MasterDetail getter from creating the overview again after the user collapsed
        /// the panel.
        /// </summary>
        bool _masterDetailCollapsed;

        /// <summary>
        /// Every collection starts empty rather than null, so callers can use CheckedKeys,
        /// HiddenColumnsInColumnManager and Selection without null checks.
        /// </summary>
        protected TableDataViewModelBase(DatabaseConnectionBase connection)
        {
            _dataConnection = connection;
            // Only a full DatabaseConnection has a project item, which then becomes
            // RelatedConnection.
            var dbconn = connection as DatabaseConnection;
            if (dbconn != null)
                RelatedConnection = dbconn.Item;
            CheckedKeys = new HashSet<string>();
            HiddenColumnsInColumnManager = new List<string>();
            Selection = new CdlSelectedCollection();
            SynchronizeOfflineFilters = true;
        }

        #region Structure and display

        public abstract TableInfo Structure { get; }

        public abstract string GetShortName();

        /// <summary>
        /// Looks the shown object up again and builds a new Display for it.
        /// </summary>
        public abstract void Redisplay();

        /// <summary>
        /// Table whose rows are edited through the change set; null for views and results.
        /// </summary>
        public NameWithSchema BaseTableName { get; set; }

        /// <summary>
        /// When set, GetChangeSetConnection opens this item's connection instead of DataConnection,
        /// so edits can target a database other than the one read.
        /// </summary>
        public DatabaseProjectItem CellDataConnectionOverride { get; set; }

        public DocumentConnectionMode? ConnectionModeOverride { get; set; }

        public override DocumentConnectionMode ConnectionMode
        {
            // The override wins whenever it is set, including an override that names a mode the
            // base would not choose.
            get { return ConnectionModeOverride ?? base.ConnectionMode; }
        }

        /// <summary>
        /// The connection given to the model, otherwise the document's database connection.
        /// </summary>
        public DatabaseConnectionBase DataConnection
        {
            get
            {
                if (_dataConnection != null)
                    return _dataConnection;
                // With no connection mode, no document connection is looked up and DataConnection
                // is null, which also turns ReloadSupported off.
                if (ConnectionMode == DocumentConnectionMode.NoConnection)
                    return null;
                return GetDatabaseConnection();
            }
            set { _dataConnection = value; }
        }

        public TableDataDisplay Display
        {
            get { return _display; }
            set
            {
                _display = value;
                if (_display != null)
                {
                    // A display that has no connection of its own takes the model's, so its
                    // queries run where this model reads.
                    if (_display.Connection == null)
                        _display.Connection = DataConnection;
                    // Arranged with the current hidden and frozen columns, so those choices carry
                    // over from the previous display.
                    _display.Arrange(HiddenColumnsInColumnManager, _frozenColumns);
                }
                // Cleared before rebuilding; with a null display it stays null, and DisplayColumns
                // and EmphasisedColumns turn empty.
                _displayColumns = null;
                if (_display != null)
                {
                    // Filters are parsed again on the new select: its joins and result indexes may
                    // differ.
                    foreach (var filters in new[] { _columnFilters, _emphasizedFilters })
                    {
                        // Only paths the new display has are re-parsed; filters on missing columns
                        // stay stored unchanged and come back once a display has them.
                        foreach (var path in filters.Keys.Where(x => _display.GetColumnByUniquePath(x) != null).ToList())
                            DoSetFilter(path, filters[path].Expression, filters);
                    }
                    _displayColumns = new List<DisplayColumnModel>();
                    foreach (var column in _display.Columns)
                    {
                        var model = new DisplayColumnModel(column, this);
                        // A column with no DisplayIndex is not shown in the grid, so its model
                        // starts hidden.
                        if (column.DisplayIndex == null)
                            model.HideOnCreate();
                        if (_frozenColumns.Contains(column.UniquePath))
                            model.FreezeOnCreate();
                        _displayColumns.Add(model);
                    }
                }
                // The change set is recompiled against the new column infos before cached rows are
                // dropped, so rows read afterwards get edits mapped to the right columns.
                RecompileChangeSet();
                ResetData();
                NotifyChanged(nameof(Display));
                NotifyChanged(nameof(DisplayColumns));
                NotifyChanged(nameof(EmphasisedColumns));
                NotifyChanged(nameof(Image));
                // Grids rebuild their columns from the new display; the loop runs over a copy of
                // the list.
                foreach (var grid in _grids.ToList())
                    grid.NotifyColumnArrangeChanged();
                // Without this flag the rows stay unloaded until a grid calls WantData.
                if (_wantData)
                    DataViewChanged();
            }
        }

        /// <summary>
        /// One model per display column, in grid order; columns hidden in the column manager last.
        /// </summary>
        public List<DisplayColumnModel> DisplayColumns
        {
            get { return _displayColumns; }
        }

        public bool DisableColumnLayouts { get; set; }

        public bool AllowColumnLayout
        {
            // Column layouts need a display with a select; they can also be turned off from
            // outside through DisableColumnLayouts.
            get { return !DisableColumnLayouts && _display != null && _display.Select != null; }
        }

        /// <summary>
        /// Rows read from a database can be read again; a stored result cannot.
        /// </summary>
        public bool ReloadSupported
        {
            // Depends only on whether a connection can be found, not on Mode, so a storage with a
            // connection still counts as reloadable.
            get { return DataConnection != null; }
        }

        public SourceMode Mode
        {
            // Storage mode whenever any storage is present, whether it is a stored result or the
            // offline copy.
            get { return _fileData != null ? SourceMode.Storage : SourceMode.Database; }
        }

        public virtual bool SqlFilterEnabled
        {
            // The SQL filter is pasted into the database select, so it is offered only in database
            // mode with a select; a stored or offline copy cannot use it.
            get { return Mode == SourceMode.Database && _display != null && _display.Select != null; }
        }

        public override void AfterDeserializeFromXml()
        {
            base.AfterDeserializeFromXml();
            // The deserialized state holds no display, so one is built from the current structure.
            Redisplay();
        }

        public override void HandleConnectionSwitch()
        {
            base.HandleConnectionSwitch();
            // The new connection may hold a different object, so the display is rebuilt from it.
            Redisplay();
        }

        public override void HandleStructureChanged()
        {
            base.HandleStructureChanged();
            // A changed structure may add or drop columns, so the display is built again; the
            // Display setter then re-applies the filters that still match.
            Redisplay();
        }

        /// <summary>
        /// The columns of the display were chosen anew (column layout).
        /// </summary>
        public void NotifyChangedColumns()
        {
            NotifyChanged(nameof(DisplayColumns));
            NotifyChanged(nameof(EmphasisedColumns));
            NotifyChanged(nameof(Image));
            foreach (var grid in _grids.ToList())
                grid.NotifyColumnArrangeChanged();
        }

        #endregion

        #region Column arrangement

        /// <summary>
        /// Unique paths of the columns hidden in the column manager.
        /// </summary>
        public List<string> HiddenColumnsInColumnManager { get; private set; }

        public bool BatchChangingColumnVisibility { get; set; }

        public bool IsColumnManagerVisible
        {
            get { return _isColumnManagerVisible; }
            set
            {
                _isColumnManagerVisible = value;
                NotifyChanged(nameof(IsColumnManagerVisible));
            }
        }

        public void ToggleColumnManagerVisibility()
        {
            IsColumnManagerVisible = !IsColumnManagerVisible;
        }

        public void SetColumnVisibility(string upath, bool visible)
        {
            // Removed first, so the path is listed at most once whatever its earlier state; it is
            // added back only when hidden.
            HiddenColumnsInColumnManager.Remove(upath);
            if (!visible)
                HiddenColumnsInColumnManager.Add(upath);
            // The new visibility is applied at once unless a batch of changes is running.
            NotifyColumnArrangeChanged();
        }

        public void SetColumnFrozen(string upath, bool frozen)
        {
            // A HashSet, so freezing an already frozen column changes nothing before the
            // arrangement is redone.
            if (frozen)
                _frozenColumns.Add(upath);
            else
                _frozenColumns.Remove(upath);
            NotifyColumnArrangeChanged();
        }

        /// <summary>
        /// Puts the columns into grid order again after columns were hidden, shown or frozen; does
        /// nothing while a batch of visibility changes is running.
        /// </summary>
        public void NotifyColumnArrangeChanged()
        {
            // During a batch this returns at once; the caller must call it again after clearing
            // BatchChangingColumnVisibility, or the grids keep the old order.
            if (BatchChangingColumnVisibility || _display == null)
                return;
            _display.Arrange(HiddenColumnsInColumnManager, _frozenColumns);
            if (_displayColumns != null)
                _displayColumns = _displayColumns.OrderBy(x => _display.Columns.IndexOf(x.Column)).ToList();
            foreach (var grid in _grids.ToList())
                grid.NotifyColumnArrangeChanged();
            NotifyChanged(nameof(DisplayColumns));
            NotifyChanged(nameof(EmphasisedColumns));
            // Sent on every arrangement, including single changes, so listeners waiting for the
            // end of a batch also hear about single changes.
            Messenger.Default.Send(new ColumnVisibilityBatchFinished { Model = this });
        }

        public bool GetAllowDisplayMoreLines(int? displayIndex)
        {
            // The display index is turned into a unique path; with no display, or an index that
            // has no path, the answer is false.
            var path = _display != null ? _display.GetUniquePath(displayIndex) : null;
            return path != null && _multiLineColumns.Contains(path);
        }

        public void SetAllowDisplayMoreLines(int? displayIndex, bool value)
        {
            var path = _display != null ? _display.GetUniquePath(displayIndex) : null;
            if (path == null)
                return;
            if (value)
                _multiLineColumns.Add(path);
            else
                _multiLineColumns.Remove(path);
            // The setting changes row heights only on the next drawing, so all grids are
            // refreshed.
            NotifyRefresh();
        }

        #endregion

        #region Loading data

        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                NotifyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// A grid shows the model: the data are loaded, unless they are already.
        /// </summary>
        public void WantData()
        {
            // The flag is set before the early return, so a later Display change reloads by
            // itself.
            _wantData = true;
            if (_dataLoaded)
                return;
            // Offline mode without a copy loads the copy first; ReloadOffline ends with
            // DataViewChanged, so the rows follow once the copy is read.
            if (UseOffline && _fileData == null)
                ReloadOffline();
            else
                DataViewChanged();
        }

        public void ReloadData(bool forceReload)
        {
            // A non-forced reload is skipped until some grid has asked for data.
            if (forceReload || _wantData)
                DataViewChanged();
        }

        void ResetData()
        {
            // _loadVersion is not bumped here, so only callers that also bump it, as
            // DataViewChanged does, make page reads already running obsolete.
            _dataLoaded = false;
            _pages.Clear();
            _rowWrappers.Clear();
            _rowsToRefresh.Clear();
            _rowCount = null;
            _storageView = null;
            _dataError = null;
        }

        /// <summary>
        /// Filters, sort or source changed: all rows are read again (the row count first, pages as
        /// the grids ask for them).
        /// </summary>
        public void DataViewChanged()
        {
            _wantData = true;
            // Bumped before the reset, so a count task or page reader started for the previous
            // view sees a different version and drops or repeats its result.
            _loadVersion++;
            ResetData();
            // Marked loaded at once, while the count may still be running, so WantData does not
            // start a second reload.
            _dataLoaded = true;
            // Remembered so LoadAddedStorageData can tell whether the storage was replaced since
            // this view was built.
            _shownStorage = _fileData;
            NotifyChanged(nameof(IsError));
            NotifyChanged(nameof(ErrorMessage));
            if (_display == null)
            {
                // Without a display the grid is empty, but inserted rows are still rebuilt below.
                _rowCount = 0;
            }
            else if (Mode == SourceMode.Storage)
            {
                try
                {
                    // Built synchronously here; when filtering fails, _storageView stays null and
                    // the error is kept for the status bar.
                    _storageView = BuildStorageView();
                }
                catch (Exception ex)
                {
                    _log.Error("DBSH-00103 error filtering stored data", ex);
                    _dataError = ex;
                }
                // After a failed filter the grid falls back to all stored rows: a storage of 5000
                // rows with a broken filter shows 5000 rows and the error text.
                _rowCount = _storageView != null ? _storageView.Count : _fileData.RowCount;
            }
            else if (DataConnection != null && _display.Select != null)
            {
                // The database count runs asynchronously; _rowCount stays null until LoadRowCount
                // stores the result.
                LoadRowCount(_loadVersion);
            }
            else
            {
                // No connection or no select: the grid shows no database rows.
                _rowCount = 0;
            }
            // Inserted rows are rebuilt for the new view, after the count has been set or has
            // started.
            LoadAddedRows();
            NotifyRefresh();
            NotifyRowsText();
            // When the count is still running, the status is set later by LoadRowCount.
            if (_rowCount != null)
                SetLoadStatus();
        }

        /// <summary>
        /// The status bar shows the error of the last load, otherwise the loading state.
        /// </summary>
        void SetLoadStatus()
        {
            if (_dataError != null)
                StatusText = "Error: " + _dataError.Message;
            else
                SetStatusReadyOrLoadingPages();
        }

        async void LoadRowCount(int version)
        {
            // The connection is taken before the await, so the count runs on the connection that
            // was current when the reload started.
            var conn = DataConnection;
            try
            {
                StatusText = "Counting rows...";
                // The SQL is built before the task starts, from the filters current at this
                // moment.
                var sql = _display.GetQuery(CreateSelect(true));
                int count = await Task.Run(() =>
                {
                    // The worker opens a connection of its own and disposes it with the command.
                    using (var c = conn.OpenConnection())
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        return Convert.ToInt32(cmd.ExecuteScalar());
                    }
                });
                // A newer reload already reset the data: for example, a version 3 count finishing
                // after a reload to version 4 is dropped without touching the grid.
                if (version != _loadVersion)
                    return;
                _rowCount = count;
            }
            catch (Exception ex)
            {
                if (version != _loadVersion)
                    return;
                _log.Error("DBSH-00102 error counting rows", ex);
                _dataError = ex;
                // A failed count shows an empty grid, with the error in the status bar and in
                // IsError and ErrorMessage.
                _rowCount = 0;
                NotifyChanged(nameof(IsError));
                NotifyChanged(nameof(ErrorMessage));
            }
            // Reached only for the current version; grids redraw with the known count.
            NotifyRefresh();
            NotifyRowsText();
            SetLoadStatus();
        }

        /// <summary>
        /// The select of the grid's rows (or of their count) with the current filters and sort,
        /// after the PostProcessSelect handlers.
        /// </summary>
        DmlfSelect CreateSelect(bool count)
        {
            var select = new DmlfSelect();
            // The same FROM as the display, so joins made for joined columns also take part in the
            // count and in the filters.
            select.From = _display.Select.From;
            if (count)
            {
                // A count select carries only COUNT(*) and no ordering.
                select.Columns.Add(new DmlfResultField { Expr = new DmlfSqlValueExpression { Value = "COUNT(*)" } });
            }
            else
            {
                select.Columns.AddRange(_display.Select.Columns);
                // The user's sort is followed by the display's default sort: sorting by Name with
                // a default sort on Id gives ORDER BY Name, Id. Default items whose expression is
                // already in the order are not added twice, and nothing is appended when BuildSort
                // returns the default sort object itself.
                select.OrderBy = BuildSort();
                // Rows tied on the chosen column keep the key order, so pages neither repeat nor
                // skip rows.
                if (select.OrderBy != null && select.OrderBy != _display.DefaultSort)
                    select.OrderBy.AddRange(_display.DefaultSort.Where(x => select.OrderBy.All(y => y.Expr != x.Expr)).ToList());
            }
            // The count and the pages use the same filter condition, so the count matches the rows
            // the pages return.
            select.Where = new DmlfWhere { Condition = BuildFilter() };
            // The handlers run last, so they see the finished select with its columns, sort and
            // filter.
            InvokePostProcessSelect(select);
            return select;
        }

        public DmlfSelect GetSelect()
        {
            return CreateSelect(false);
        }

        public string GenerateSql()
        {
            if (_display == null || _display.Select == null)
                return null;
            return _display.GetQuery(GetSelect());
        }

        /// <summary>
        /// The page reader runs off the UI thread and reads the source current when it runs; a page
        /// read (or failed) while the view changed is read again.
        /// </summary>
        protected Func<int, TableDataModelPage> GetLoadPageFunc()
        {
            // The function may run on several worker threads at once, one call per page; it leaves
            // the loop only by returning a page read under an unchanged version, or by throwing.
            return page =>
            {
                while (true)
                {
                    // The version is read before the read starts, so any reload during the read is
                    // noticed afterwards.
                    int version = _loadVersion;
                    TableDataModelPage res;
                    try
                    {
                        // The mode is checked on each attempt, so a page whose source changed
                        // between database and storage is read again from the new source.
                        res = Mode == SourceMode.Storage ? LoadStoragePage(page) : LoadDatabasePage(page);
                    }
                    catch (Exception) when (version != _loadVersion)
                    {
                        // A failure while the version changed is retried against the new view
                        // instead of being reported; a failure under an unchanged version reaches
                        // the caller.
                        continue;
                    }
                    // A page read under an old version is thrown away and read again; for example,
                    // page 2 read while a filter was being set is read again with the filter.
                    if (version == _loadVersion)
                    {
                        // The change set is laid over the fresh rows, so unsaved edits show on
                        // every page that is read.
                        res.ApplyChangesFromChangeSet(CompiledChangeSet, false, _display, this);
                        return res;
                    }
                }
            };
        }

        TableDataModelPage LoadDatabasePage(int page)
        {
            // DataConnection is read once, so both the SQL dialect and the command come from the
            // same connection.
            var conn = DataConnection;
            var select = CreateSelect(false);
            var sql = _display.GetQuery(select);
            // SQLite factories page with LIMIT and OFFSET: page 3 appends LIMIT 100 OFFSET 300.
            if (conn.DatabaseFactory.Identifiers.Contains("sqlite"))
            {
                sql += String.Format("\nLIMIT {0} OFFSET {1}", _pageSize, page * _pageSize);
            }
            else
            {
                // OFFSET and FETCH need an ORDER BY, so an unsorted select gets a constant order.
                if (select.OrderBy == null || select.OrderBy.Count == 0)
                    sql += "\nORDER BY (SELECT NULL)";
                // Page 3 appends OFFSET 300 ROWS FETCH NEXT 100 ROWS ONLY.
                sql += String.Format("\nOFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", page * _pageSize, _pageSize);
            }
            using (var c = conn.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                // The command is registered under its page for the time its rows are read.
                lock (_loadingPageCommands)
                    _loadingPageCommands[page] = cmd;
                try
                {
                    using (var reader = conn.DatabaseFactory.CreateDataAdapter().AdaptReader(cmd.ExecuteReader(), false))
                    {
                        var res = new TableDataModelPage(reader.Structure, page);
                        // Each record becomes one row of the page's table, in the order the
                        // database returns it.
                        while (reader.Read())
                            AddPageRow(res, reader);
                        return res;
                    }
                }
                finally
                {
                    // Removed in finally, so a failed read leaves no entry for its page.
                    lock (_loadingPageCommands)
                        _loadingPageCommands.Remove(page);
                }
            }
        }

        TableDataModelPage LoadStoragePage(int page)
        {
            // Both fields are read once, so a page comes from one storage and one view even if a
            // reload replaces them during the read.
            var storage = _fileData;
            var view = _storageView;
            var res = new TableDataModelPage(storage.Structure, page);
            if (view != null)
            {
                // View rows are cloned, so editing a row in the grid does not change the cached
                // view that later pages and reloads use.
                foreach (var values in view.Skip(page * _pageSize).Take(_pageSize))
                    res.Table.Rows.Add(new CdlRow(res.Table, (object[])values.Clone()));
            }
            else
            {
                // Without a filter or sort the storage is read straight at the page's offset.
                using (var reader = storage.ReadRows(page * _pageSize, _pageSize))
                {
                    while (reader.Read())
                        AddPageRow(res, reader);
                }
            }
            return res;
        }

        static void AddPageRow(TableDataModelPage page, ICdlReader reader)
        {
            // Each row gets its own array, since the page keeps it as the row's values.
            var values = new object[reader.FieldCount];
            reader.GetValues(values);
            page.Table.Rows.Add(new CdlRow(page.Table, values));
        }

        /// <summary>
        /// A storage row as a namespace for the storage conditions: "c3" is the fourth column,
        /// "rowid" the position in the storage.
        /// </summary>
        class StorageRow : IDmlfNamespace
        {
            public object[] Values;
            public int RowId;

            /// <summary>
            /// Used when storage conditions are evaluated: "c2" gives Values[2], "rowid" gives
            /// RowId, and other names or indexes past the end give null.
            /// </summary>
            public object GetValue(string variable)
            {
                int index;
                // The position the row had when the storage was read, not an index into the
                // filtered result.
                if (variable == "rowid")
                    return RowId;
                if (variable != null && variable.StartsWith("c") && Int32.TryParse(variable.Substring(1), out index) && index < Values.Length)
                    return Values[index];
                return null;
            }
        }

        static int CompareValues(object a, object b)
        {
            // Nulls sort first: null against 5 gives 0 - 1 = -1, and two nulls are equal.
            if (a == null || b == null)
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            // Values of one comparable type compare natively, such as two strings or two dates.
            if (a.GetType() == b.GetType() && a is IComparable)
                return ((IComparable)a).CompareTo(b);
            decimal da, db;
            // Mixed types are compared as invariant-culture decimals when both parse, so an int 5
            // and a long 10 give 5 < 10.
            if (Decimal.TryParse(Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out da)
                && Decimal.TryParse(Convert.ToString(b, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out db))
                return da.CompareTo(db);
            // Anything that does not parse compares as current-culture text, for example "abc"
            // against 3.
            return String.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
        }

        /// <summary>
        /// Rows of the storage that pass the column filters, in the chosen sort; null when there is
        /// neither filter nor sort, so pages are read straight from the storage.
        /// </summary>
        List<object[]> BuildStorageView()
        {
            // BuildFilter(true) gives the compound condition for storage rows, written over the
            // c0, c1, and so on names of StorageRow.
            var cond = BuildFilter(true);
            var sortColumn = _display.GetColumnByUniquePath(_currentSortPath);
            // Sorting needs a column that has a ResultIndex; an unknown path or a computed column
            // keeps the stored order.
            bool sorted = sortColumn != null && sortColumn.ResultIndex != null;
            // Null lets LoadStoragePage read pages straight from the storage, with no in-memory
            // copy.
            if (cond.Conditions.Count == 0 && !sorted)
                return null;
            var rows = new List<StorageRow>();
            // Every stored row is read into memory; filtering and sorting happen on that copy.
            using (var reader = _fileData.ReadRows(0, _fileData.RowCount))
            {
                while (reader.Read())
                {
                    // RowId is the row's position in the storage, counted from 0.
                    var row = new StorageRow { Values = new object[reader.FieldCount], RowId = rows.Count };
                    reader.GetValues(row.Values);
                    for (int i = 0; i < row.Values.Length; i++)
                    {
                        // DBNull becomes null, so conditions and CompareValues treat missing
                        // values as null.
                        if (row.Values[i] is DBNull)
                            row.Values[i] = null;
                    }
                    rows.Add(row);
                }
            }
            // Evaluated lazily; the filter runs when the sort or the final ToList reads it.
            IEnumerable<StorageRow> res = rows.Where(x => cond.EvalCondition(x));
            if (sorted)
            {
                var comparer = Comparer<object>.Create(CompareValues);
                int index = sortColumn.ResultIndex.Value;
                // LINQ ordering is stable, so rows tied on the sort column keep their storage
                // order.
                res = _currentSortDesc ? res.OrderByDescending(x => x.Values[index], comparer) : res.OrderBy(x => x.Values[index], comparer);
            }
            // Materialized once; LoadStoragePage then pages through this list.
            return res.Select(x => x.Values).ToList();
        }

        /// <summary>
        /// The storage got more rows (a query or file still being read): the grids show them.
        /// </summary>
        public void LoadAddedStorageData()
        {
            // Only storage mode takes appended rows.
            if (_fileData == null)
                return;
            // A full reload is needed when the storage was replaced, when a filtered or sorted
            // view exists, or when nothing is loaded yet. New rows have to pass the filter and
            // find their place in the sort, so they cannot simply be appended.
            if (_fileData != _shownStorage || _storageView != null || !_dataLoaded)
            {
                DataViewChanged();
                return;
            }
            // Otherwise rows are only appended: a storage grown from 200 to 350 rows sets the
            // count to 350 without reading loaded pages again.
            _rowCount = _fileData.RowCount;
            RemoveIncompletePages();
            // Grids are told that rows were appended rather than that everything changed.
            foreach (var grid in _grids.ToList())
                grid.NotifyAddedRows();
            NotifyRowsText();
        }

        /// <summary>
        /// Rows inserted through the change set, shown after the loaded rows.
        /// </summary>
        void LoadAddedRows()
        {
            // Wrappers at or past the loaded rows belong to inserted rows and are dropped before
            // those are rebuilt; with an unknown count every wrapper goes.
            foreach (var index in _rowWrappers.Keys.Where(x => _rowCount == null || x >= _rowCount).ToList())
                _rowWrappers.Remove(index);
            _addedRows = null;
            var cs = CompiledChangeSet;
            // Inserted rows exist only for a base table whose change set has inserts, and only
            // with a select that defines the columns.
            if (cs == null || BaseTableName == null || _display == null || _display.Select == null || !ChangeSetClient.HasInserts(BaseTableName))
                return;
            // One column per select column, named c0, c1, and so on, so inserted values line up
            // with the result indexes of loaded rows.
            var structure = new TableInfo(null);
            for (int i = 0; i < _display.Select.Columns.Count; i++)
                structure.Columns.Add(new ColumnInfo(structure) { Name = "c" + i });
            _addedRows = new CdlTable(structure);
            // The change set fills the table with the rows inserted into the base table.
            cs.ApplyAddedRowsOnTable(BaseTableName, _addedRows);
        }

        public void NotifyRefresh()
        {
            foreach (var grid in _grids.ToList())
                grid.NotifyRefresh();
        }

        public void InvalidateRow(int index)
        {
            foreach (var grid in _grids.ToList())
                grid.InvalidateModelRow(index);
        }

        public string RowsText
        {
            get
            {
                // A display that is still counting shows the counting text instead of a row total.
                if (_display != null && _rowCount == null)
                    return "Counting rows...";
                // For example, 3 rows selected of 120 with a filter read "3 selected of 120 rows
                // (filtered)"; a single selected row reads "120 rows".
                int selected = Selection.Rows.Count;
                return (selected > 1 ? selected + " selected of " : "") + Count + " rows" + (IsFilterDefined ? " (filtered)" : "");
            }
        }

        void NotifyRowsText()
        {
            NotifyChanged(nameof(RowsText));
            // The message lets views outside the binding, such as a status bar, update too.
            Messenger.Default.Send(new RowsTextChanged { Model = this });
        }

        /// <summary>
        /// Rows of the grid as a data source: all rows, or the rows passing the filters in the
        /// grid's sort, at most maxRows of them.
        /// </summary>
        public ITabularDataSource GetTabularSource(bool allRows, int? maxRows)
        {
            // Storage sources read the current storage, and the view is built now, so later filter
            // changes do not affect a source already handed out.
            if (Mode == SourceMode.Storage)
            {
                var storage = _fileData;
                // With allRows the filters and sort are ignored and the storage is read in stored
                // order.
                var view = allRows ? null : BuildStorageView();
                return new GridTabularSource(storage.Structure, () =>
                {
                    // The limit is capped by the row count: maxRows 50 of 1000 rows reads the
                    // first 50, and maxRows 5000 reads all 1000.
                    if (view == null)
                        return storage.ReadRows(0, Math.Min(maxRows ?? storage.RowCount, storage.RowCount));
                    // Filtered rows are read from the view built above, taking at most maxRows of
                    // them.
                    return new CdlRecordsReader(storage.Structure, view.Take(maxRows ?? view.Count).Select(x => (ICdlRecord)new ArrayDataRecord(storage.Structure, x)));
                });
            }
            // Database sources build a fresh select, leaving out the paging clauses.
            var select = new DmlfSelect();
            select.From = _display.Select.From;
            select.Columns.AddRange(_display.Select.Columns);
            // A null maxRows leaves TopRecords unset, and the select takes every row.
            select.TopRecords = maxRows;
            // With allRows neither filter nor sort is applied; otherwise both match what the grid
            // shows.
            if (!allRows)
            {
                select.Where = new DmlfWhere { Condition = BuildFilter() };
                select.OrderBy = BuildSort();
            }
            InvokePostProcessSelect(select);
            // The SQL is fixed now, so every reader created later runs the same query.
            var sql = _display.GetQuery(select);
            var conn = DataConnection;
            return new GridTabularSource(null, () =>
            {
                // Each reader opens a new connection; CommandBehavior.CloseConnection closes it
                // when the reader is closed.
                var c = conn.OpenConnection();
                var cmd = c.CreateCommand();
                cmd.CommandText = sql;
                // The adapted reader is returned open, and the caller disposes it.
                return conn.DatabaseFactory.CreateDataAdapter().AdaptReader(cmd.ExecuteReader(CommandBehavior.CloseConnection), false);
            });
        }

        class GridTabularSource : ITabularDataSource
        {
            TableInfo _structure;
            Func<ICdlReader> _createReader;

            public GridTabularSource(TableInfo structure, Func<ICdlReader> createReader)
            {
                _structure = structure;
                _createReader = createReader;
            }

            public TableInfo GetRowFormat(IShellContext context)
            {
                // A database source learns its structure by opening one reader on first request
                // and keeps the result; a storage source has it from the start.
                if (_structure == null)
                {
                    using (var reader = _createReader())
                        _structure = reader.Structure;
                }
                return _structure;
            }

            public ICdlReader CreateReader(IShellContext context)
            {
                return _createReader();
            }
        }

        #endregion

        #region Offline content

        /// <summary>
        /// Rows are copied into a local storage (with the emphasised filters and sort) and the
        /// grid's filters and sort work on that copy.
        /// </summary>
        public bool UseOffline
        {
            get { return _useOffline; }
            set
            {
                // Setting the same value does nothing, so no load is started twice.
                if (_useOffline == value)
                    return;
                _useOffline = value;
                NotifyChanged(nameof(UseOffline));
                // Turning it on starts loading the copy, and the grid reloads when the load ends.
                if (value)
                {
                    ReloadOffline();
                }
                else
                {
                    // Turning it off stops a running load and disposes the copy this model made.
                    StopLoadingOfflineContent();
                    DisposeOfflineContent();
                    // Ownership is cleared, so a storage set later from outside is never disposed
                    // by this model.
                    _ownsOfflineData = false;
                    // The rows are read from the database again.
                    DataViewChanged();
                }
            }
        }

        /// <summary>
        /// Column filters and sort set in the grid are copied to the emphasised (offline) ones.
        /// </summary>
        public bool SynchronizeOfflineFilters { get; set; }

        public bool OfflineContentObsolete
        {
            get { return _offlineContentObsolete; }
            set
            {
                _offlineContentObsolete = value;
                NotifyChanged(nameof(OfflineContentObsolete));
            }
        }

        async void ReloadOffline()
        {
            // Nothing happens while a load is running or without a database select to copy from.
            if (IsLoadingOfflineContent || _display == null || _display.Select == null || DataConnection == null)
                return;
            IsLoadingOfflineContent = true;
            // Ownership is claimed before loading, so DisposeOfflineContent can release the copy
            // later.
            _ownsOfflineData = true;
            // The copy about to be made reflects the current offline filters and sort.
            OfflineContentObsolete = false;
            StatusText = "Loading offline data...";
            Exception error = null;
            try
            {
                await LoadOfflineContent();
            }
            catch (Exception ex)
            {
                _log.Error("DBSH-00104 error loading offline data", ex);
                error = ex;
            }
            finally
            {
                // Cleared in finally, so a failed load does not block later loads.
                IsLoadingOfflineContent = false;
            }
            // The grid reloads whether the load succeeded or not, reading from the copy when one
            // exists.
            DataViewChanged();
            // The error is stored after DataViewChanged, because that reload clears _dataError;
            // stored earlier, it would be lost.
            if (error != null)
            {
                _dataError = error;
                SetLoadStatus();
            }
            else if (_fileData != null && !_loadedOffline)
                StatusText = "Offline data are incomplete";
        }

        public void DisposeOfflineContent()
        {
            // Only a storage this model loaded itself is disposed; a storage given from outside
            // stays open.
            if (!_ownsOfflineData || _fileData == null)
                return;
            var data = _fileData;
            // The field is cleared before Dispose, so Mode goes back to Database and nothing else
            // reads the disposed storage through it.
            _fileData = null;
            data.Dispose();
        }

        public List<EmphasisedColumnModel> EmphasisedColumns
        {
            get
            {
                if (_displayColumns == null)
                    return new List<EmphasisedColumnModel>();
                // Created lazily and cached on each column model, so repeated reads return the
                // same objects for existing columns.
                foreach (var column in _displayColumns.Where(x => x.EmphasisedColumn == null))
                    column.EmphasisedColumn = new EmphasisedColumnModel(column, this);
                // In the order of the column models, and so in grid order.
                return _displayColumns.Select(x => x.EmphasisedColumn).ToList();
            }
        }

        public bool NoEmphasisedSort
        {
            get { return _emphasisedSortPath == null; }
        }

        public bool IsEmphasisedSort(string upath, bool desc)
        {
            return upath != null && _emphasisedSortPath == upath && _emphasisedSortDesc == desc;
        }

        public void SetEmphasisedSort(string upath, bool desc)
        {
            _emphasisedSortPath = upath;
            _emphasisedSortDesc = desc;
            // A new sort marks the copy obsolete but does not reload it; the user reloads the copy
            // later.
            OfflineContentObsolete = true;
            NotifyChanged(nameof(EmphasisedColumns));
            NotifyChanged(nameof(NoEmphasisedSort));
        }

        #endregion

        #region Filters

        public IFilterStorage FilterStorage { get; set; }

        public event EventHandler FilterChanged;

        public bool IsFilterDefined
        {
            get
            {
                // The SQL filter counts first, whatever FilterStorage holds.
                if (SqlFilter != null)
                    return true;
                // With an external filter storage, its state replaces the column filters.
                if (FilterStorage != null)
                    return FilterStorage.HasFilters;
                return _columnFilters.Count > 0;
            }
        }

        /// <summary>
        /// The filters as text, e.g. "Name: abc; Price: >10".
        /// </summary>
        public string FilterText
        {
            get
            {
                // External filters are listed by their column names, internal ones by header text,
                // or by path when the display lacks the column.
                var parts = new List<string>();
                if (FilterStorage != null)
                    parts.AddRange(FilterStorage.FilteredColumns.Select(x => x + ": " + FilterStorage.GetFilter(x)));
                else
                    parts.AddRange(_columnFilters.Select(x => (_display?.GetColumnByUniquePath(x.Key)?.HeaderText ?? x.Key) + ": " + x.Value.Expression));
                // The SQL filter comes last, as typed.
                if (SqlFilter != null)
                    parts.Add(SqlFilter);
                return String.Join("; ", parts);
            }
        }

        /// <summary>
        /// Filters on columns of the table data opened for them, e.g. rows referencing a value.
        /// </summary>
        public void InitFilters(Dictionary<ColumnAppObject, string> filters)
        {
            if (_display == null)
                return;
            foreach (var filter in filters)
            {
                // Only columns without "/" in their path match, by result name, and the first
                // match wins.
                var column = _display.Columns.FirstOrDefault(x => !x.UniquePath.Contains("/") && x.ResultName == filter.Key.ColumnName);
                if (column != null)
                    SetFilterText(column.UniquePath, filter.Value);
            }
        }

        /// <summary>
        /// SQL condition typed by the user; [Column header] stands for the column's expression.
        /// </summary>
        public string SqlFilter
        {
            get { return _sqlFilter; }
            set { SetSqlFilter(value, true); }
        }

        public bool UseSqlFilter
        {
            get { return _useSqlFilter; }
            set
            {
                _useSqlFilter = value;
                NotifyChanged(nameof(UseSqlFilter));
                // Turning the SQL filter off also clears it and reloads, so a hidden filter never
                // keeps limiting the rows.
                if (!value && _sqlFilter != null)
                    SetSqlFilter(null, true);
            }
        }

        public void SetSqlFilter(string value, bool reload)
        {
            // Whitespace-only text counts as no filter, so "  " stores null.
            _sqlFilter = String.IsNullOrWhiteSpace(value) ? null : value;
            NotifyChanged(nameof(SqlFilter));
            NotifyChanged(nameof(FilterText));
            NotifyChanged(nameof(IsFilterDefined));
            // reload false lets a caller change the filter without reading rows again yet.
            if (reload)
                DataViewChanged();
            // Raised after any reload has started, and also when no reload runs.
            if (FilterChanged != null)
                FilterChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes the value to the column in every row passing the column filters (a batch update
        /// of the change set); "NULL" stands for null.
        /// </summary>
        public void SetColumnValueForAllRowsInFilter(string upath, string value)
        {
            var cs = CompiledChangeSet;
            var column = _display != null ? _display.GetColumnByUniquePath(upath) : null;
            // No change set, an unknown column or a column without a ResultIndex leaves the rows
            // untouched.
            if (cs == null || column == null || column.ResultIndex == null)
                return;
            // Only filters on the table's own columns become conditions: paths with "/" and
            // data-length columns are skipped. With two filters, one of them on a joined column, 1
            // condition stands against 2 filters and the update is refused.
            var conditions = new List<ChangeSetCondition>();
            foreach (var filter in _columnFilters)
            {
                var fcol = _display.GetColumnByUniquePath(filter.Key);
                if (fcol != null && fcol.TableColumn != null && !fcol.UniquePath.Contains("/") && !fcol.IsDataLength)
                    conditions.Add(new ChangeSetCondition { Column = fcol.TableColumn.Name, Expression = filter.Value.Expression });
            }
            // The change set keeps conditions on the table's own values only; without the other
            // filters the update would reach rows that the grid does not show.
            if (SqlFilter != null || FilterStorage != null || conditions.Count < _columnFilters.Keys.Count(x => _display.GetColumnByUniquePath(x) != null))
            {
                // The update stops here; no row is changed.
                Injecting.Dialog.Error("Only filters on the table's own columns can select the rows to update; remove the SQL filter and filters on joined or binary columns.");
                return;
            }
            // The literal text "NULL" writes null; any other text is written as given.
            cs.BatchUpdateRows(column.ResultIndex.Value, value == "NULL" ? null : value, conditions);
        }

        #endregion

        #region Editing

        public HashSet<string> CheckedKeys { get; private set; }

        public event EventHandler CheckedKeysChanged;

        public void SetCellValue(CdlRow row, int index, object value)
        {
            var cs = CompiledChangeSet;
            // Without a change set the grid is read-only, and the call does nothing.
            if (cs == null || row == null)
                return;
            // Inserted rows are addressed by their position in _addedRows and by the table column
            // name, loaded rows by the row and result index.
            if (_addedRows != null && _addedRows.Rows.Contains(row))
                cs.UpdateAddedValue(BaseTableName, _addedRows.Rows.IndexOf(row), _display.GetColumnInfos()[index].TableColumnName, value);
            else
                cs.UpdateValue(row, index, value);
        }

        public void DeleteRow(CdlRow row)
        {
            var cs = CompiledChangeSet;
            if (cs == null || row == null)
                return;
            // Deleting an inserted row removes the insert from the change set instead of deleting
            // a database row.
            if (_addedRows != null && _addedRows.Rows.Contains(row))
                cs.DeleteAddedRow(BaseTableName, _addedRows.Rows.IndexOf(row));
            else
                cs.DeleteRow(BaseTableName, row);
        }

        /// <summary>
        /// The change set changed: loaded rows get its values again and the inserted rows are
        /// rebuilt.
        /// </summary>
        public override void ApplyChangeSet()
        {
            var cs = CompiledChangeSet;
            // Only loaded pages are updated; pages read later get the change set from the page
            // reader.
            foreach (var page in _pages.Values)
            {
                // Rows are reverted first, so changes removed from the change set disappear
                // instead of lingering.
                foreach (var row in page.Table.Rows)
                    row.RevertChanges();
                // The change set is then laid over again, as the page reader does for fresh pages.
                page.ApplyChangesFromChangeSet(cs, false, _display, this);
            }
            // Inserted rows are rebuilt, since inserts may have been added or removed.
            LoadAddedRows();
            NotifyRefresh();
            NotifyRowsText();
        }

        protected override void RecompileChangeSet()
        {
            if (ChangeSetClient == null || _display == null)
                return;
            // The change set connection may differ from the one rows are read from; without one,
            // the structure and factory passed are null.
            var conn = GetChangeSetConnection();
            ChangeSetClient.Recompile(this, _display.GetColumnInfos(), conn != null ? conn.Structure : null, conn != null ? conn.DatabaseFactory : null);
        }

        protected override DatabaseConnectionBase GetChangeSetConnection()
        {
            // The override item is turned into a connection on every call.
            if (CellDataConnectionOverride != null)
                return DatabaseConnection.GetConnection(CellDataConnectionOverride);
            return DataConnection;
        }

        public override void ReloadDataWithUpdatedChangeSet()
        {
            // Forced, so the reload runs even when no grid has asked for data yet.
            ReloadData(true);
        }

        #endregion

        #region Selection, highlighting and search

        public int? CurrentRow { get; set; }

        public int? CurrentColumn { get; set; }

        public CdlSelectedCollection Selection { get; private set; }

        public List<CdlRowWrapper> SelectedRows
        {
            get { return Selection.CdlRows; }
        }

        public bool IsMultiSelection
        {
            get { return Selection.Rows.Count > 1; }
        }

        public event EventHandler SelectionChanged;

        /// <summary>
        /// Takes the selected cells of the grid; with documentBehaviour their values become the
        /// application's selected objects.
        /// </summary>
        public void SetSelection(IFastGridView grid, bool documentBehaviour)
        {
            // The grid's own selection is taken, in model coordinates.
            var cells = grid.GetSelectedModelCells();
            // With no selected cells, the current cell stands for the selection when both its row
            // and column are known.
            if (cells.Count == 0 && CurrentRow != null && CurrentColumn != null)
                cells.Add(new FastGridCellAddress(CurrentRow, CurrentColumn));
            // Headers and cells outside the data are dropped; for example, with 120 rows a cell in
            // row 120 is removed.
            cells.RemoveWhere(x => !x.IsCell || x.Row >= Count || x.Column >= ColumnCount);
            // A new collection replaces the old one, so holders of the old Selection keep the
            // previous cells.
            Selection = new CdlSelectedCollection(cells, this);
            if (SelectionChanged != null)
                SelectionChanged(this, EventArgs.Empty);
            NotifyChanged(nameof(IsMultiSelection));
            NotifyRowsText();
            // The cells' values become the application's selected objects; cells without such an
            // object are skipped.
            if (documentBehaviour)
                GlobalAppObjectSelection.SetItems(Selection.Cells.Where(x => x != null).Select(x => x.GetCellDataAppObject()).Where(x => x != null));
        }

        public HashSet<int> HighlightedColumns { get; private set; }

        public void SetHighlightedColumns(HashSet<int> columns)
        {
            HighlightedColumns = columns;
            NotifyRefresh();
        }

        public DmlfConditionBase HighlightCondition { get; private set; }

        /// <summary>
        /// Rows passing the condition are highlighted; null (or an empty condition) ends it.
        /// </summary>
        public void Highlight(DmlfConditionBase condition)
        {
            var compound = condition as DmlfCompoudCondition;
            // An empty compound condition is stored as null, so nothing stays highlighted.
            HighlightCondition = compound != null && compound.Conditions.Count == 0 ? null : condition;
            NotifyRefresh();
        }

        public bool IsSearching
        {
            get { return _isSearching; }
            private set
            {
                _isSearching = value;
                NotifyChanged(nameof(IsSearching));
                // WPF re-evaluates command availability, so the search commands follow the
                // searching state.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public void FindNext(DmlfConditionBase condition)
        {
            Search(condition, 1);
        }

        public void FindPrev(DmlfConditionBase condition)
        {
            Search(condition, -1);
        }

        /// <summary>
        /// Goes from the current row in the given direction to the first row passing the condition,
        /// loading pages on the way, and moves the grid to it.
        /// </summary>
        async void Search(DmlfConditionBase condition, int step)
        {
            var compound = condition as DmlfCompoudCondition;
            // A null or empty condition, or a search already running, does nothing.
            if (condition == null || IsSearching || (compound != null && compound.Conditions.Count == 0))
                return;
            // The stop flag is reset here, so a stop requested before this search does not end it.
            _stopSearch = false;
            IsSearching = true;
            SetStatusReadyOrLoadingPages();
            try
            {
                // FindNext from row 10 starts at row 11 and FindPrev at row 9; with no current row
                // both start at row 0.
                for (int i = (CurrentRow ?? -step) + step; i >= 0 && i < Count && !_stopSearch; i += step)
                {
                    var row = GetRow(i, false);
                    // A row without data within the known count lies on a page that is not loaded
                    // yet.
                    if (row.Row == null && (_rowCount == null || i < _rowCount))
                    {
                        // The page holding the row: row 250 lies on page 2.
                        int page = i / _pageSize;
                        // While another load of this page is running, the search waits for it,
                        // checking every 50 ms.
                        while (_loadingPages.Contains(page) && !_stopSearch)
                            await Task.Delay(50);
                        // Loaded here when no other load brought the page in.
                        if (!_pages.ContainsKey(page))
                            await LoadPage(page, GetLoadPageFunc(), true);
                        // If the page is still missing, for example after a failed load, the
                        // search ends without a match.
                        if (!_pages.ContainsKey(page))
                            break;
                        // Kept only while its rows are searched; the next loaded page may unload it.
                        _pages[page].PreventUnload = false;
                        row = GetRow(i, false);
                    }
                    // The condition is evaluated on the row wrapper; rows without data are
                    // skipped.
                    if (row.Row != null && condition.EvalCondition(row))
                    {
                        CurrentRow = i;
                        // The grids scroll to the match through the message; the current row moves
                        // first.
                        Messenger.Default.Send(new GoToRowMessage { Model = this, Row = i });
                        return;
                    }
                }
            }
            finally
            {
                // Runs on a match, on a stop and on an error alike, so the searching state never
                // stays on.
                IsSearching = false;
                SetStatusReadyOrLoadingPages();
            }
        }

        public void StopSearch()
        {
            _stopSearch = true;
        }

        public void ClosedSearch()
        {
            StopSearch();
            Messenger.Default.Send(new ClosedSearchMessage { Model = this });
        }

        #endregion

        #region Master/detail

        /// <summary>
        /// Panel under the grid: the overview of available details, or one detail; null when
        /// collapsed.
        /// </summary>
        public MasterDetailModelBase MasterDetail
        {
            get
            {
                // The overview is created lazily, unless the panel is collapsed or the document
                // has no table data object.
                if (_masterDetail == null && !_masterDetailCollapsed && MasterAppObject != null)
                    _masterDetail = new MasterDetailOverviewModel(MasterAppObject, this, false);
                return _masterDetail;
            }
            private set
            {
                var content = _masterDetail as MasterDetailContentModel;
                // A replaced detail content is closed; an overview being replaced is simply
                // dropped.
                if (content != null && content != value)
                    content.Close();
                _masterDetail = value;
                NotifyChanged(nameof(MasterDetail));
                Messenger.Default.Send(new MasterDetailVisibilityChanged { Model = this });
            }
        }

        TableDataAppObject MasterAppObject
        {
            get { return AssociatedAppObject as TableDataAppObject; }
        }

        public string MasterDetailOverviewSearchText { get; set; }

        public void OpenMasterDetail(MasterDetailProjectItem projectItem)
        {
            var master = MasterAppObject;
            if (master == null || projectItem == null)
                return;
            // Opening a detail undoes a collapse.
            _masterDetailCollapsed = false;
            MasterDetail = new MasterDetailContentModel(master, this, projectItem);
        }

        public void OpenFullOverview()
        {
            var master = MasterAppObject;
            if (master == null)
                return;
            _masterDetailCollapsed = false;
            MasterDetail = new MasterDetailOverviewModel(master, this, true);
        }

        /// <summary>
        /// Closes the shown detail; the panel goes back to the overview.
        /// </summary>
        public void CloseMasterDetail()
        {
            // Because the panel is not collapsed, the getter builds a fresh overview on its next
            // read.
            MasterDetail = null;
        }

        public void CollapseMasterDetail()
        {
            // The flag keeps the getter returning null until a detail or the full overview is
            // opened.
            _masterDetailCollapsed = true;
            MasterDetail = null;
        }

        /// <summary>
        /// Link in a cell: the related data dialog opens on the rows that the cell's value keys.
        /// </summary>
        void OpenLink(int row, int column)
        {
            // The cell is taken by model column index; a row without that cell does nothing.
            var cell = GetRow(row).Cells[column];
            // The document's database connection is used, not DataConnection, and the dialog needs
            // its structure.
            var conn = GetDatabaseConnection();
            if (cell == null || conn == null || conn.Structure == null)
                return;
            var model = new RelatedDataDialogModel(new DataSetModel(conn.Structure, conn.DatabaseFactory), conn);
            model.LoadData(cell.GetDataSetReferences);
            Injecting.Dialog.RelatedDataDialog(model);
        }

        #endregion

        #region IFastGridModel

        public IFastGridView LastGridView { get; private set; }

        public int ColumnCount
        {
            // Only visible columns count; without a display the grid has no columns.
            get { return _display != null ? _display.VisibleColumnCount : 0; }
        }

        public int RowCount
        {
            get { return Count; }
        }

        public IFastGridCell GetCell(IFastGridView view, int row, int column)
        {
            // Remembers the view that drew last, so later code can reach the grid in use.
            LastGridView = view;
            // Stored results with original columns address their cells by data index.
            int index = _originalColumns != null && _display != null && column < _display.Columns.Count && _display.Columns[column].ResultIndex != null
                ? _display.Columns[column].ResultIndex.Value : column;
            // A row without a cell at that index gets an empty cell rather than null.
            return (IFastGridCell)GetRow(row).Cells[index] ?? new FastGridCellImpl();
        }

        public IFastGridCell GetRowHeader(IFastGridView view, int row)
        {
            var cell = new FastGridCellImpl();
            // Row numbers start at 1: row 0 shows "1".
            cell.AddTextBlock((row + 1).ToString());
            // Rows at or past the row count are inserted rows, and their headers are tinted.
            if (_rowCount != null && row >= _rowCount)
                cell.BackgroundColor = Color.FromRgb(219, 255, 219);
            return cell;
        }

        public IFastGridCell GetColumnHeader(IFastGridView view, int column)
        {
            var cell = new FastGridCellImpl();
            if (_display == null || column < 0 || column >= _display.Columns.Count)
                return cell;
            var col = _display.Columns[column];
            cell.AddTextBlock(col.HeaderText);
            // The current sort column shows a down marker when descending and an up marker when
            // ascending.
            if (column == GetCurrentSortIndex())
                cell.AddTextBlock(_currentSortDesc ? "\u25BC" : "\u25B2");
            // A filtered column is marked, and a filter that failed to parse is named as an error.
            if (!String.IsNullOrEmpty(GetFilterText(col.UniquePath)))
            {
                var block = cell.AddTextBlock(IsErrorInFilter(column) ? "(filter error)" : "(filter)");
                block.IsItalic = true;
                block.FontColor = Colors.Gray;
            }
            // The tooltip shows the table column's data type; columns from no table show none.
            cell.ToolTipText = col.TableColumn != null ? col.TableColumn.DataType : null;
            return cell;
        }

        public void AttachView(IFastGridView view)
        {
            // A view attached twice is kept once, but it still becomes the last view.
            if (!_grids.Contains(view))
                _grids.Add(view);
            LastGridView = view;
        }

        public void DetachView(IFastGridView view)
        {
            _grids.Remove(view);
            // When the last view leaves, the most recently attached remaining view takes its
            // place, or null when none remains.
            if (LastGridView == view)
                LastGridView = _grids.LastOrDefault();
        }

        public void HandleCommand(IFastGridView view, FastGridCellAddress address, object commandParameter, ref bool handled)
        {
            // Links open only for data cells, never for headers.
            if (commandParameter == OpenLinkCommandObject && address.IsCell)
            {
                OpenLink(address.Row.Value, address.Column.Value);
                handled = true;
            }
            // Rows of the selected cells, from the last, so an added row's index stays valid
            // until it is deleted; the change set is dispatched once at the end.
            if (commandParameter == FastGridControl.DeleteRowsCommand && ChangeSetClient != null)
            {
                // The deletes are grouped, and the change set is handed on once at EndUpdate.
                ChangeSetClient.BeginUpdate();
                // Each row is deleted once, highest first: cells in rows 2, 5 and 5 delete row 5
                // and then row 2.
                foreach (int row in view.GetSelectedModelCells().Where(x => x.Row < Count).Select(x => x.Row.Value).Distinct().OrderByDescending(x => x))
                    GetRow(row).DeleteRow();
                // Ended only after every selected row is deleted.
                ChangeSetClient.EndUpdate();
                handled = true;
            }
            if (commandParameter == FastGridControl.InsertRowCommand && CompiledChangeSet != null && BaseTableName != null)
            {
                // A new row needs a compiled change set and a base table; views and results get no
                // inserts.
                CompiledChangeSet.AddRow(BaseTableName);
                // The grid moves to the last row, Count - 1.
                Messenger.Default.Send(new GoToRowMessage { Model = this, Row = Count - 1 });
                handled = true;
            }
        }

        #endregion

        public override void Close()
        {
            base.Close();
            // The search and the offline load are stopped before the storage they read is
            // disposed.
            StopSearch();
            StopLoadingOfflineContent();
            // An open detail is closed as well; an overview needs no closing.
            var content = _masterDetail as MasterDetailContentModel;
            if (content != null)
                content.Close();
            _masterDetail = null;
            // Only an offline copy owned by this model is disposed.
            DisposeOfflineContent();
            // Cleared so a later WantData loads the rows again.
            _dataLoaded = false;
        }
    }
}
