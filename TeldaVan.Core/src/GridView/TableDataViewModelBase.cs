/*
 * Serves a paged grid over a database query: rows are fetched page by page on background tasks,
 * wrapped in CdlRowWrapper objects cached in _rowWrappers by absolute row index, and released
 * again once listeners on the MVVM Light messenger agree a page can go. _pages, _loadingPages,
 * _canceledLoadingPages and _rowsToRefresh together track which pages are held, which are in
 * flight or cancelled, and which placeholder rows are waiting for a page to arrive. Column filter
 * text and the current sort are turned into DMLF conditions, either against the query's own
 * columns or against local storage columns named c plus the result index. A separate path streams
 * the whole filtered result into a SqliteStorage on a worker thread, flushing in batches and
 * asking the UI dispatcher to show new rows and resize columns.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Sqlite;
using FastWpfGrid;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TeldaVan.Core.GridView
{
    public abstract partial class TableDataViewModelBase: ChangeSetDocumentViewModel, IFastGridModel
    {
        /// <summary>
        /// Discards earlier offline content first, then runs the whole load on a thread-pool task;
        /// the task also completes when the loader returns early because it was stopped or the
        /// reader had no structure.
        /// </summary>
        Task LoadOfflineContent()
        {
            DisposeOfflineContent();

            return Task.Run(() => DoLoadOfflineContent());
        }

        public bool IsLoadingOfflineContent
        {
            get
            {
                return _isLoadingOfflineContent;
            }
            set
            {
                _isLoadingOfflineContent = value;
                NotifyChanged(nameof(IsLoadingOfflineContent));

            }
        }

        /// <summary>
        /// Only raises a flag; the loop in DoLoadOfflineContent checks it after each successful
        /// Read, then cancels the command and keeps the rows written so far.
        /// </summary>
        private void StopLoadingOfflineContent()
        {
            _isStoppedLoadingOfflineContent = true;
        }

        /// <summary>
        /// Builds its query from the display's columns and source but with the emphasised sort and
        /// filters (BuildSort(false, true), BuildFilter(false, true, true)), so the SQL filter text
        /// is included, then streams every row into a new SqliteStorage and publishes progress
        /// through _rowCount.
        /// </summary>
        private void DoLoadOfflineContent()
        {
            var select = new DmlfSelect();
            select.Columns = _display.Select.Columns;
            select.From = _display.Select.From;
            select.OrderBy = BuildSort(false, true);
            select.Where = new DmlfWhere() { Condition = BuildFilter(false, true, true) };

            // TopRecords asks the database for at most _offlineRows rows; the counter check in the
            // loop separately decides whether allRows is set to false.
            if (_isOfflineRowsLimit)
            {
                select.TopRecords = _offlineRows;
            }

            // Subscribers of PostProcessSelect may still change the select here, before the SQL
            // text is generated.
            InvokePostProcessSelect(select);

            // Reset at this point, so only stop requests made after it can end the read loop.
            _isStoppedLoadingOfflineContent = false;

            // The NOLOCK flag is set on every source only while GetQuery builds the text and is
            // turned off again right after, so it affects this SQL string alone.
            if (_isIgnoringLocks)
            {
                select.ForAllSources(x => x.WithNoLock = true);
            }

            var sql = _display.GetQuery(select);

            if (_isIgnoringLocks)
            {
                select.ForAllSources(x => x.WithNoLock = false);
            }

            using (var conn = DataConnection.OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;

                    var adapter = DataConnection.DatabaseFactory.CreateDataAdapter();
                    // CommandBehavior.KeyInfo asks the provider for column and key metadata, which
                    // is what reader.Structure is built from; a null structure ends the load with
                    // no storage created and _rowCount left unchanged.
                    using (var reader = adapter.AdaptReader(cmd.ExecuteReader(CommandBehavior.KeyInfo), false))
                    {
                        var qtable = reader.Structure;
                        if (qtable == null)
                            return;
                        _fileData = new SqliteStorage(qtable, null);
                        // Flushes are batched by both count and time: more than 10 rows since the
                        // last flush and over one second elapsed. At 5000 rows per second that is
                        // about one flush per second; at 5 rows per second the eleventh row
                        // arrives near 2.2 s, so the flush waits until then.
                        var lastFlush = DateTime.Now;
                        bool allRows = true;

                        int rowCount = 0;
                        int nflush = 0;
                        bool triggeredAdjust = false;

                        while (reader.Read())
                        {
                            // Stop path: the rows written so far stay counted, _loadedOffline is
                            // false, the command is cancelled and pending rows are flushed; no
                            // column resize is queued on this path.
                            if (_isStoppedLoadingOfflineContent)
                            {
                                _rowCount = rowCount;
                                _loadedOffline = false;
                                cmd.Cancel();
                                _fileData.Flush();

                                return;
                            }

                            // Reaching the limit marks the content as partial so _loadedOffline
                            // ends up false.
                            if (_isOfflineRowsLimit && rowCount >= _offlineRows)
                            {
                                allRows = false;
                                break;
                            }

                            _fileData.Write(reader);

                            rowCount++;
                            nflush++;



                            if (nflush > 10 &&
                                (DateTime.Now - lastFlush > TimeSpan.FromSeconds(1)))
                            {
                                _fileData.Flush();
                                // _rowCount is updated before queuing LoadAddedStorageData, so the
                                // UI-thread handler sees the new count; BeginInvoke does not block
                                // this reader thread.
                                _rowCount = rowCount;

                                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(LoadAddedStorageData));

                                lastFlush = DateTime.Now;
                                nflush = 0;

                                // Column auto-sizing is queued only once, after the first flush,
                                // so widths follow the first batch instead of being recomputed on
                                // every flush.
                                if (!triggeredAdjust)
                                {
                                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                                    {
                                        _grids.ForEach(x => x.HandleCommand(FastGridCellAddress.Empty, FastGridControl.AdjustColumnSizesCommand));
                                    }));
                                    triggeredAdjust = true;
                                }
                            }
                        }

                        // _loadedOffline is true only when the reader ran out of rows without
                        // hitting the limit.
                        _rowCount = rowCount;
                        _loadedOffline = allRows;

                        _fileData.Flush();

                        // Small results may finish before any timed flush, so the one-time column
                        // resize is queued here instead.
                        if (!triggeredAdjust)
                        {
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                                {
                                    _grids.ForEach(x => x.HandleCommand(FastGridCellAddress.Empty, FastGridControl.AdjustColumnSizesCommand));
                                }));
                            triggeredAdjust = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searching takes priority over page loading; with two pages in flight the text reads
        /// "Loading 2 pages...".
        /// </summary>
        private void SetStatusReadyOrLoadingPages()
        {
            if (IsSearching)
            {
                StatusText = "Searching...";
            }
            else if (_loadingPages.Count == 0)
            {
                StatusText = "Ready";
            }
            else
            {
                StatusText = $"Loading {_loadingPages.Count} pages...";
            }
        }

        /// <summary>
        /// Duplicate requests for a page already in flight return at once. loadPageFunc runs on a
        /// thread-pool task; the code after the await resumes on the caller's synchronization
        /// context. GetRow starts this without awaiting it.
        /// </summary>
        protected async Task LoadPage(int page, Func<int, TableDataModelPage> loadPageFunc, bool preventUnload = false)
        {
            if (_loadingPages.Contains(page))
                return;

            _loadingPages.Add(page);

            try
            {
                SetStatusReadyOrLoadingPages();

                try
                {

                    var newpage = await Task.Run<TableDataModelPage>(() => loadPageFunc(page));
                    newpage.PreventUnload = preventUnload;
                    // The page is stored before pruning so it counts as loaded, then placeholders
                    // waiting on it are filled. Example with _pageSize 100: page 3 covers rows 300
                    // to 399, and wrapper 345 gets Table.Rows[45].
                    _pages[page] = newpage;

                    UnloadNotNeccessaryPages();

                    _loadingPages.Remove(page);

                    foreach (CdlRowWrapper row in _rowsToRefresh)
                    {
                        int i = row.RowIndex % _pageSize;
                        if (row.RowIndex >= page * _pageSize && row.RowIndex < page * _pageSize + _pageSize)
                        {
                            row.LoadedDataRow(newpage.Table.Rows[i]);
                        }
                    }
                    // Filled wrappers no longer need a refresh; wrappers for other pages stay
                    // queued.
                    _rowsToRefresh.RemoveAll(row => row.RowIndex >= page * _pageSize && row.RowIndex < page * _pageSize + _pageSize);


                }
                catch (Exception ex)
                {
                    // A failure on a page that CancelLoadPage flagged is treated as a
                    // cancellation: the page and its wrappers are dropped so a later GetRow starts
                    // a fresh load. Any other failure is logged and every row of the page becomes
                    // an error wrapper.
                    _rowsToRefresh.RemoveAll(row => row.RowIndex >= page * _pageSize && row.RowIndex < page * _pageSize + _pageSize);

                    if (_canceledLoadingPages.ContainsKey(page))
                    {
                        _pages.Remove(page);
                        for (int i = page * _pageSize; i < (page * _pageSize + _pageSize); i++)
                        {
                            _rowWrappers.Remove(i);
                        }
                    }
                    else
                    {
                        _log.Error("DBSH-00101 error loading data", ex);
                        for (int i = page * _pageSize; i < (page * _pageSize + _pageSize); i++)
                        {
                            _rowWrappers[i] = new CdlRowWrapper(null, this, i) { IsError = true };
                        }
                        NotifyReset();
                    }
                }
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so neither the in-flight entry
                // nor the cancel flag outlives this call and the page can be requested again.
                if (_loadingPages.Contains(page))
                    _loadingPages.Remove(page);

                bool flag;
                _canceledLoadingPages.TryRemove(page, out flag);

                SetStatusReadyOrLoadingPages();
            }
        }

        /// <summary>
        /// Page 0 and pages marked PreventUnload are always kept. Any other held page that
        /// listeners allow to go is cancelled if it is being reloaded, or else dropped together
        /// with its wrappers and pending refreshes, but only when it has no changes. Keys are
        /// copied to a list because pages are removed while iterating.
        /// </summary>
        public void UnloadNotNeccessaryPages()
        {
            foreach (int index in _pages.Keys.ToList())
            {
                if (index == 0) continue;
                if (_pages[index].PreventUnload) continue;

                List<CdlRowWrapper> pageRows = new List<CdlRowWrapper>();
                if (CanBePageUnloaded(index, pageRows))
                {
                    if (_loadingPages.Contains(index))
                    {
                        CancelLoadPage(index);
                    }
                    else
                    {
                        if (!_pages[index].HasChanges)
                        {
                            _pages.Remove(index);
                            foreach (var prow in pageRows)
                            {
                                _rowWrappers.Remove(prow.RowIndex);
                                _rowsToRefresh.Remove(prow);
                            }
                        }
                    }
                }
            }

            // Second pass: pages still in flight and not yet stored are cancelled when listeners
            // allow it.
            var loadingPages = _loadingPages.ToArray();
            foreach (int index in loadingPages)
            {
                if (!_pages.ContainsKey(index))
                {
                    List<CdlRowWrapper> pageRows = new List<CdlRowWrapper>();
                    if (CanBePageUnloaded(index, pageRows))
                    {
                        CancelLoadPage(index);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the caller's pageRows with the wrappers that exist in the page's range, then asks
        /// recipients of DeterminePageStateMessage whether the range may be unloaded. For page 2
        /// with _pageSize 100 the message carries rows 200 to 299.
        /// </summary>
        private bool CanBePageUnloaded(int pageIndex, List<CdlRowWrapper> pageRows)
        {
            for (int i = pageIndex * _pageSize; i < (pageIndex + 1) * _pageSize; i++)
            {
                if (_rowWrappers.ContainsKey(i))
                {
                    CdlRowWrapper row = _rowWrappers[i];
                    pageRows.Add(row);
                }
            }

            var msg = new DeterminePageStateMessage() { Model = this, IndexOfFirstPageRow = pageIndex * _pageSize, IndexOfLastPageRow = (pageIndex+1) * _pageSize - 1 };
            Messenger.Default.Send(msg);
            return msg.CanBeUnloaded;
        }

        /// <summary>
        /// The flag is set before cancelling so the resulting failure in LoadPage is handled as a
        /// cancellation rather than logged as an error. If no command is registered for the page
        /// yet, only the flag is set; Cancel runs on a pool task so the caller does not wait on the
        /// provider.
        /// </summary>
        private void CancelLoadPage(int pageIndex)
        {
            _canceledLoadingPages[pageIndex] = true;

            DbCommand cmd = null;
            bool found = false;
            lock (_loadingPageCommands)
                found = _loadingPageCommands.TryGetValue(pageIndex, out cmd);
            if (found)
                Task.Run(new Action(cmd.Cancel));

        }


        /// <summary>
        /// Incomplete pages are dropped first so the refresh reloads them rather than showing a
        /// short page.
        /// </summary>
        private void NotifyReset()
        {
            RemoveIncompletePages();

            NotifyRefresh();
        }

        /// <summary>
        /// A page is incomplete when it holds fewer than _pageSize rows yet ends before _rowCount.
        /// With _pageSize 100 and _rowCount 250, page 1 holding 60 rows (160 &lt; 250) is removed,
        /// while page 2 holding 50 rows (250, not below 250) is kept as the last page. When
        /// _rowCount is null the comparison is false and nothing is removed.
        /// </summary>
        private void RemoveIncompletePages()
        {
            var keys = _pages.Keys.ToArray();
            foreach (int pageIndex in keys)
            {
                var page = _pages[pageIndex];
                if ((pageIndex * _pageSize + page.Table.Rows.Count) < _rowCount &&
                     (page.Table.Rows.Count < _pageSize))
                {
                    _pages.Remove(pageIndex);
                }
            }
        }


        public virtual bool IsReadOnly
        {
            get
            {
                // Without a change-set client there is nowhere to record edits.
                return this.ChangeSetClient == null;
            }
        }

        /// <summary>
        /// Lookup order: cached wrapper, then rows added past _rowCount, then a page in memory,
        /// else a placeholder. Example with _rowCount 1000: index 1001 maps to added row 1.
        /// Out-of-range results are wrappers with index -1 and are not cached.
        /// </summary>
        public CdlRowWrapper GetRow(int index, bool allowLoadPage = true)
        {
            if (_rowWrappers.ContainsKey(index))
            {
                return _rowWrappers[index];
            }

            // While _rowCount is still null, added rows are not considered and every index goes
            // through paging.
            if (_rowCount != null && index >= _rowCount)
            {
                if (_addedRows == null)
                    return new CdlRowWrapper(null, this, -1);

                var arow = new CdlRowWrapper(_addedRows.Rows[index - _rowCount.Value], this, index, index - _rowCount.Value, _originalColumns);
                _rowWrappers[index] = arow;
                return arow;
            }

            // Index 250 with _pageSize 100 gives page 2 and offset 50.
            var pgno = index / _pageSize;

            if (_pages.ContainsKey(pgno))
            {
                var page = _pages[pgno];
                var offset = index % _pageSize;
                if (offset >= 0 && offset < page.Table.Rows.Count)
                {
                    var row = page.Table.Rows[offset];
                    var wrapper = new CdlRowWrapper(row, this, index, null, _originalColumns);

                    // Checked state is applied only when a wrapper is created; rows with no single
                    // key value are never checked here.
                    var key = GetCheckedKeyValue(page.Table.Rows[offset]);
                    if (key != null && CheckedKeys.Contains(key))
                    {
                        wrapper.IsChecked = true;
                    }


                    _rowWrappers[index] = wrapper;
                    return wrapper;
                }
                else
                {
                    return new CdlRowWrapper(null, this, -1);
                }
            }
            else
            {
                // The placeholder is returned at once and filled later by LoadPage through
                // _rowsToRefresh. With allowLoadPage false it is neither cached nor loaded.
                CdlRowWrapper wrapper = new CdlRowWrapper(null, this, index);
                if (allowLoadPage)
                {
                    _rowsToRefresh.Add(wrapper);
                    LoadPage(pgno, GetLoadPageFunc());
                }
                return wrapper;
            }
        }

        public object this[int index]
        {
            get
            {
                return GetRow(index);
            }
        }

        /// <summary>
        /// A non-null index makes that column the checked key; null falls back to a single-column
        /// primary key.
        /// </summary>
        public void SetCheckedKeyIndex(int? index)
        {
            _checkedKeyIndex = index;
        }

        public void SetCheckedKey(string key)
        {
            SetCheckedKeys(new string[] { key });
        }

        /// <summary>
        /// Only wrappers that already exist are updated; rows wrapped later get their state in
        /// GetRow from CheckedKeys. Placeholders without a Row are skipped, duplicate keys collapse
        /// in the set, and CheckedKeysChanged fires after CheckedKeys is replaced.
        /// </summary>
        public void SetCheckedKeys(string[] keys)
        {
            var checkedKeys = new HashSet<string>(keys);
            foreach (var row in _rowWrappers.Values)
            {
                if (row.Row == null)
                    continue;
                var key = GetCheckedKeyValue(row.Row);
                var shouldBeChecked = checkedKeys.Contains(key);
                if (shouldBeChecked != row.IsChecked)
                {
                    row.IsChecked = shouldBeChecked;
                    row.NotifyChanged();
                }
            }

            CheckedKeys = checkedKeys;
            if (CheckedKeysChanged != null)
            {
                CheckedKeysChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns null when there is no explicit index and the primary key is missing or has more
        /// than one column.
        /// </summary>
        private string GetCheckedKeyValue(CdlRow row)
        {
            if (_checkedKeyIndex != null)
                return row[_checkedKeyIndex.Value].SafeToString();

            var keys = Display.GetPrimaryKeyColumnIndexes();
            if (keys == null)
                return null;
            if (keys.Length != 1)
                return null;
            return row[keys[0]].SafeToString();
        }

        public int Count
        {
            get
            {
				// A null _rowCount or _addedRows counts as zero; 1000 loaded rows plus 3 added
				// rows give 1003.
				var retVal = 0;
				if (_rowCount != null) {
					retVal = retVal + _rowCount.Value;
				}
				if (_addedRows != null) {
					retVal = retVal + _addedRows.Rows.Count;
				}
				return retVal;
            }
        }

        /// <summary>
        /// Combines conditions with AND. storage picks the conditions written against c-index
        /// columns, emphasised picks the emphasised filter set, and filters whose column no longer
        /// exists are skipped. Column filters are not used at all while FilterStorage is set.
        /// </summary>
        DmlfAndCondition BuildFilter(bool storage = false, bool useSqlCondition = true, bool emphasised = false)
        {
            var cond = new DmlfAndCondition();
            if (FilterStorage == null)
            {
                foreach (var kvp in emphasised ? _emphasizedFilters: _columnFilters)
                {
                    var col = _display.GetColumnByUniquePath(kvp.Key);
                    if (col == null)
                        continue;

                    var c = storage ? kvp.Value.StorageCondition : kvp.Value.Condition;
                    if (c != null)
                    {
                        cond.Conditions.Add(c);
                    }
                }

            }
            // The SQL filter text is used only against the database. Each bracketed header name,
            // for example [Total], is replaced everywhere in the text by the SQL that the column's
            // ResultExpression generates for the current connection.
            if (useSqlCondition && SqlFilter != null && !storage)
            {
                var strCond = SqlFilter;
                foreach (var column in Display.Columns)
                {
                    string name = "[" + column.HeaderText + "]";
                    if (strCond.Contains(name) && column.ResultExpression != null)
                    {
                        var expr = DatabaseConnection.GenerateCurrentScript((dmp) =>
                            {
                                column.ResultExpression.GenSql(dmp);
                            });
                        strCond = strCond.Replace(name, expr);
                    }
                }
                cond.Conditions.Add(new DmlfLiteralCondition(strCond));
            }
            return cond;
        }

        public event Action<DmlfSelect> PostProcessSelect;

        public void InvokePostProcessSelect(DmlfSelect select)
        {
            if (PostProcessSelect != null)
            {
                PostProcessSelect(select);
            }
        }

        public DmlfConditionBase CurrentFilter
        {
            get
            {
                // In storage mode the filter targets the local c-index columns instead of the
                // query's expressions.
                return BuildFilter(this.Mode == SourceMode.Storage);
            }
        }

        public DmlfSortOrderCollection CurrentSort
        {
            get
            {
                return BuildSort(this.Mode == SourceMode.Storage);
            }
        }

        /// <summary>
        /// Returns -1 when there is no sort column or it has no display index.
        /// </summary>
        public int GetCurrentSortIndex()
        {
            var column = _display.GetColumnByUniquePath(_currentSortPath);
            if (column == null || column.DisplayIndex == null)
                return -1;
            return column.DisplayIndex.Value;
        }

        /// <summary>
        /// Storage has no query default sort, so it orders by SQLite's built-in rowid column,
        /// ascending.
        /// </summary>
        private DmlfSortOrderCollection GetDefaultSort(bool storage = false)
        {
            if (storage)
            {
                return new DmlfSortOrderCollection
                {
                    new DmlfSortOrderItem { 
                        Expr = new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = "rowid" } }, 
                        OrderType = DmlfSortOrderType.Ascending 
                    }
                };
            }
            return Display.DefaultSort;
        }

        /// <summary>
        /// Builds a single-column sort. With no usable column the emphasised variant returns null
        /// (no ordering) while the normal variant falls back to the default sort; a column missing
        /// from the result also gets the default.
        /// </summary>
        private DmlfSortOrderCollection BuildSort(bool storage = false, bool emphasised = false)
        {
            if (_display == null)
                return null;
            var col = _display.GetColumnByUniquePath(emphasised ? _emphasisedSortPath : _currentSortPath);

            if (col == null)
            {
                if (emphasised)
                    return null;
                return GetDefaultSort(storage);
            }

            if (col.ResultIndex == null)
                return GetDefaultSort(storage);
            return new DmlfSortOrderCollection
            {
                new DmlfSortOrderItem { 
                    Expr = storage ? GetStorageColumnExpression(col.ResultIndex.Value) : Display.Select.Columns[col.ResultIndex.Value].Expr, 
                    OrderType = (emphasised ? _emphasisedSortDesc : _currentSortDesc) ?
                        DmlfSortOrderType.Descending : DmlfSortOrderType.Ascending
                }
            };
        }


        /// <summary>
        /// A null column means the current one. With offline sync on, the sort is mirrored to the
        /// emphasised sort and the offline content is marked obsolete so it will be reloaded in the
        /// new order.
        /// </summary>
        public void Sort(bool desc, int? column = null)
        {
            if (column == null)
                column = CurrentColumn;
            _currentSortPath = _display.GetUniquePath(column);
            _currentSortDesc = desc;

            if (UseOffline && SynchronizeOfflineFilters)
            {
                _emphasisedSortPath = _currentSortPath;
                _emphasisedSortDesc = _currentSortDesc;
                OfflineContentObsolete = true;
                NotifyChanged(nameof(EmphasisedColumns));
                NotifyChanged(nameof(NoEmphasisedSort));
            }

            DataViewChanged();
            NotifyChanged(nameof(CurrentSort));
        }

        public bool GetSortedDescFlag()
        {
            return _currentSortDesc;
        }

        /// <summary>
        /// Only the current sort is cleared, so BuildSort falls back to the default sort; the
        /// emphasised sort stays as it was.
        /// </summary>
        public void Unsort()
        {
            _currentSortPath = null;
            DataViewChanged();
            NotifyChanged(nameof(CurrentSort));
        }

        public string GetFilterText(int? col)
        {
            if (_display == null)
                return "";
            var path = _display.GetUniquePath(col);
            return GetFilterText(path);
        }

        public string GetEmphasisedFilterText(string upath)
        {
            if (_emphasizedFilters.ContainsKey(upath))
                return _emphasizedFilters[upath].Expression;
            return "";
        }

        /// <summary>
        /// Every change to an emphasised filter makes the loaded offline content obsolete.
        /// </summary>
        public void SetEmphasisedFilterText(string upath, string value)
        {
            DoSetFilter(upath, value, _emphasizedFilters);
            OfflineContentObsolete = true;
            NotifyChanged(nameof(NoEmphasisedSort));
        }


        /// <summary>
        /// An external FilterStorage, when present, takes precedence over the filters held here.
        /// </summary>
        public string GetFilterText(string upath)
        {
            if (upath == null)
                return "";

            if (FilterStorage != null)
            {
                return FilterStorage.GetFilter(upath);
            }

            else if (_columnFilters.ContainsKey(upath))
                return _columnFilters[upath].Expression;
            else
                return "";
        }

        public FilterParserTool.ExpressionType GetFilterExpressionType(int? col)
        {
            if (col == null)
                return FilterParserTool.ExpressionType.Invalid;
            return FilterParserTool.GetExpressionType(Display.Columns[col.Value].CommonType);
        }

        /// <summary>
        /// Storage columns are named c plus the result index, so index 3 becomes c3.
        /// </summary>
        private DmlfExpression GetStorageColumnExpression(int index)
        {
            return new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = "c" + index } };
        }

        public void SetFilterText(int? col, string value)
        {
            var path = _display.GetUniquePath(col);
            SetFilterText(path, value);
        }

        /// <summary>
        /// Blank text removes the filter, as does a column without a result index. The text is
        /// parsed twice, once against the query column and once against the storage column; the
        /// query condition stays null when Display.Select is null. IsErrorInFilter treats both
        /// conditions being null as an error.
        /// </summary>
        void DoSetFilter(string upath, string value, Dictionary<string, FilterItem> filters)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                filters.Remove(upath);
            }
            else
            {
                var column = Display.GetColumnByUniquePath(upath);
                var typ = column.CommonType;
                var col = column.ResultIndex;
                if (col == null)
                {
                    filters.Remove(upath);
                    return;
                }
                var cond = Display.Select != null ? FilterParserTool.ParseFilterExpression(typ, Display.Select.Columns[col.Value].Expr, value) : null;
                var stcond = FilterParserTool.ParseFilterExpression(typ, GetStorageColumnExpression(col.Value), value);

                filters[upath] = new FilterItem
                {
                    Condition = cond,
                    StorageCondition = stcond,
                    Expression = value
                };
            }
        }

        /// <summary>
        /// With FilterStorage set the value is handed over and the method returns before the change
        /// flag, notifications and FilterChanged event. Otherwise the data is not reloaded here;
        /// _changedFilter defers that to UpdateIfChangedFilters.
        /// </summary>
        public void SetFilterText(string upath, string value)
        {
            if (upath == null)
                return;
            if (FilterStorage != null)
            {
                FilterStorage.SetFilter(upath, value);
                return;
            }
            else
            {
                DoSetFilter(upath, value, _columnFilters);

                if (UseOffline && SynchronizeOfflineFilters)
                {
                    SetEmphasisedFilterText(upath, value);
                    NotifyChanged(nameof(EmphasisedColumns));
                    var emcol = EmphasisedColumns.FirstOrDefault(x => x.DisplayColumn.Column.UniquePath == upath);
                    if (emcol != null)
                    {
                        emcol.Filter = value;
                    }
                }
            }
            _changedFilter = true;
            NotifyChanged(nameof(FilterText));
            NotifyChanged(nameof(IsFilterDefined));
            if (_displayColumns != null)
            {
                var dcol = _displayColumns.FirstOrDefault(x => x.Column.UniquePath == upath);
                if (dcol != null)
                {
                    dcol.NotifyChangedFilter();
                }
            }
            if (FilterChanged != null)
            {
                FilterChanged(this, EventArgs.Empty);
            }

        }
        /// <summary>
        /// Only filters held in _columnFilters are checked; an unknown column or no filter reports
        /// no error.
        /// </summary>
        public bool IsErrorInFilter(int? col)
        {
            string path = _display.GetUniquePath(col);

            if (path == null)
                return false;

            if (!_columnFilters.ContainsKey(path))
                return false;

            return _columnFilters[path].Condition == null && _columnFilters[path].StorageCondition == null;
        }

        /// <summary>
        /// Reloads only when a filter was set since _changedFilter was raised; this method does not
        /// clear the flag.
        /// </summary>
        public void UpdateIfChangedFilters()
        {
            if (_changedFilter)
            {
                DataViewChanged();
            }
        }

        public bool IsError
        {
            get
            {
                // Driven by _dataError alone; page load failures are shown through error row
                // wrappers instead.
                return _dataError != null;
            }
        }
        public string ErrorMessage
        {
            get
            {
                if (_dataError != null)
                {
                    return _dataError.Message;
                }
                return null;
            }
        }
    }
}
