/*
 * Runs SQL text against one or more databases on a background task and turns each result set into
 * a QueryResultViewModel in Results, with its rows held in a SqliteStorage. ExecuteQueryCore
 * clears the old results and validates the text, then awaits DoExecuteQuery. DoExecuteQuery loops
 * over databases, query items, GO-separated batches, result sets and rows. It streams the rows
 * into storage and passes updates through InvokableAction. The DateTime stamp kept in
 * _executeStarted acts as a run token: any step that finds a different value quits without
 * reporting, so a later ExecuteQueryCore call abandons the earlier run. Subclasses supply the
 * databases, connections, transactions and UI hooks.
 */
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Sqlite;
using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;
using System.Collections.ObjectModel;

namespace TeldaVan.Core.ContentModels
{
    /// <summary>
    /// One unit of input. Sql may hold several batches separated by GO, which DoExecuteQuery
    /// splits. A non-empty LogMessage is logged before the item runs, once for each database.
    /// </summary>
    public class SqlQueryItem
    {
        public string LogMessage;
        public string Sql;
    }
    public abstract class SqlExecutableTextViewModel : ExecutableTextViewModel
    {
        /// <summary>
        /// Set by StopExecution and polled by the worker between batches, result sets and rows. It
        /// is reset in DoExecuteQuery's finally only while the run still owns _executeStarted.
        /// </summary>
        protected bool _isStopping;
        protected bool _isExecuting;
        /// <summary>
        /// True while cmd.Cancel runs on a background task. _cancelingStarted stamps each cancel,
        /// so an older cancel finishing late does not clear the flag of a newer one.
        /// </summary>
        protected bool _isCancelling;
        /// <summary>
        /// Start stamp of the current run, which DoExecuteQuery compares with its own started
        /// argument to tell whether it is still the active run.
        /// </summary>
        protected DateTime? _executeStarted;
        protected DateTime? _executeFinished;
        protected DateTime? _cancelingStarted;
        /// <summary>
        /// Start line of the GO batch being run, taken from the splitter.
        /// </summary>
        protected int _queryStartLine;
        protected bool _isError;
        /// <summary>
        /// The command StopExecution cancels. It is cleared in the worker's finally.
        /// </summary>
        private DbCommand _currentExecutingCommand;
        private ObservableCollection<QueryResultViewModel> _results;
        /// <summary>
        /// Hidden columns of the single previous result, reapplied to the first result of the next
        /// run.
        /// </summary>
        private List<string> _hiddenColumnsInColumnManagerOfFirstResult;
        private int _currentResultIndex;
        public ICommand StopExecutionCommand { get; private set; }
        protected abstract DbTransaction GetTransaction(DatabaseProjectItem db);
        protected abstract void OnQueryBatchFinished();
        protected abstract void OnFirstResultCreated();
        public abstract List<DatabaseProjectItem> GetDatabases();
        /// <summary>
        /// When true, a result set whose column names match an earlier one of the same run is
        /// appended to that model instead of opening a new one. For example, one SELECT run over
        /// three databases gives a single grid.
        /// </summary>
        public bool GroupResults { get; set; }
        /// <summary>
        /// When true, each result gets two extra string columns, Server and Database, filled from
        /// the DatabaseProjectItem it came from.
        /// </summary>
        public bool AddDbInfo { get; set; }
        protected bool _useTransactions;

        public SqlExecutableTextViewModel()
        {
            _results = new ObservableCollection<QueryResultViewModel>();
            _results.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Results_CollectionChanged);

            StopExecutionCommand = new RelayCommand(p => StopExecution(), p => StopEnabled());
            Messenger.Default.Register<RowsTextChanged>(this, HandleChangedRowsText);
        }

        /// <summary>
        /// With exactly one database, change sets go through that database's connection. With none
        /// or several, the base class decides.
        /// </summary>
        protected override DatabaseConnectionBase GetChangeSetConnection()
        {
            if (GetDatabases().Count == 1)
                return DatabaseConnection.GetConnection(GetDatabases().Single());
            return base.GetChangeSetConnection();
        }

        public virtual ObservableCollection<QueryResultViewModel> Results
        {
            get
            {
                return _results;
            }
        }
        protected async Task ExecuteQueryCore(SqlQueryItem[] query)
        {
            // проверяем получить первый результат
            if (Results.Count == 1)
            {
                // The hidden-column state is carried over only when exactly one result existed.
                // With zero or several results it is dropped.
                _hiddenColumnsInColumnManagerOfFirstResult = Results[0].RowsModel.HiddenColumnsInColumnManager;
            }
            else
                _hiddenColumnsInColumnManagerOfFirstResult = null;
            // Clearing comes before the checks, so an empty or invalid query still removes the old
            // results.
            ClearResults();
            RemoveErrorMarkers();

            // Only the joined text is tested, so a blank item among non-blank ones still goes on
            // to run.
            if (string.IsNullOrWhiteSpace(query.Select(x=>x.Sql).CreateDelimitedText("\n")))
            {
                DispatchLogError("DBSH-00134 Empty query was not executed");
                return;
            }
            if (!CheckQueryValidity())
            {
                GoToMessagesTab();
                return;
            }

            // Set on the calling thread before the worker starts, so StopEnabled turns true at
            // once.
            _isExecuting = true;
            StartTimer();
            // This stamp is the run token handed to DoExecuteQuery and compared after every await.
            DateTime started = DateTime.Now;

            try
            {
                _executeStarted = started;
                _executeFinished = null;

                // Exceptions that escape DoExecuteQuery land in the catches below. Examples are a
                // failed batch while UseTransactions is on, or a failure in GetDatabases or
                // GetConnection.
                await Task.Run(() => DoExecuteQuery(query, started));
                // The timer is stopped only if no later run has replaced the stamp. Otherwise the
                // timer now belongs to that run.
                if (_executeStarted == started)
                    StopTimer();
                InvokeChangedStatus();
            }
            catch (SqlException e)
            {
                if (_executeStarted == started)
                    StopTimer();
                DispatchSqlException(e);
            }
            catch (Exception e)
            {
                if (_executeStarted == started)
                    StopTimer();
                GoToMessagesTab();
                DispatchLogError(e.Message);
                InvokeChangedStatus();
            }
        }

        /// <summary>
        /// Hook for subclasses. Returning false switches to the messages tab without running, after
        /// the results were already cleared.
        /// </summary>
        protected virtual bool CheckQueryValidity()
        {
            return true;
        }

        protected abstract void GoToMessagesTab();
        public override void Close()
        {
            base.Close();
            ClearResults();
        }

        /// <summary>
        /// Each rows model is unsubscribed and closed before the collection is emptied, so old
        /// models no longer raise RowsText changes into this view model.
        /// </summary>
        private void ClearResults()
        {
            foreach (var model in Results)
            {
                model.RowsModel.PropertyChanged -= RowsModel_PropertyChanged;
                model.RowsModel.Close();
            }
            Results.Clear();
            ChangedFileName();
        }

        /// <summary>
        /// First asks for KeyInfo metadata. If SQL Server reports error number 111 in any of its
        /// errors, the command is executed again without KeyInfo. Any other error is rethrown
        /// unchanged.
        /// </summary>
        private DbDataReader ExecuteReader(DbCommand cmd)
        {
            try
            {
                return cmd.ExecuteReader(CommandBehavior.KeyInfo);
            }
            catch(SqlException e)
            {
                foreach (var err in e.Errors)
                    if ((err as SqlError).Number  == 111)
                    {
                        return cmd.ExecuteReader();
                    }
                throw;

            }
        }


        /// <summary>
        /// No range check is made. The setter also raises CurrentResult and RowsText, because both
        /// are derived from the index.
        /// </summary>
        public virtual int CurrentResultIndex
        {
            get { return _currentResultIndex; }
            set
            {
                _currentResultIndex = value;
                NotifyChanged("CurrentResultIndex");
                NotifyChanged("CurrentResult");
                OnChangedRowsText();
            }
        }
        protected virtual void OnChangedRowsText()
        {
            NotifyChanged("RowsText");
        }

        /// <summary>
        /// An index outside Results, such as -1 or 0 after ClearResults, yields null.
        /// </summary>
        public QueryResultViewModel CurrentResult
        {
            get
            {
                int val = CurrentResultIndex;
                if (val >= 0 && val < Results.Count)
                    return Results[val];
                return null;
            }
        }

        /// <summary>
        /// Forwards RowsText changes from every subscribed result, not only the current one.
        /// </summary>
        void RowsModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RowsText")
                OnChangedRowsText();
        }

        void Results_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            NotifyChanged("ResultCount");
        }


        /// <summary>
        /// The setter also stores the choice in the project cache under FileName. With it on, the
        /// first failing batch rethrows and ends the whole run instead of moving to the next batch.
        /// </summary>
        public bool UseTransactions
        {
            get { return _useTransactions; }           
            set {
                _useTransactions = value; 
                DatabaseProject.Instance.KeyValueCache.UseTransactionForDocument[FileName] = value;
                NotifyChanged("UseTransactions"); 
            }
        }

        /// <summary>
        /// Runs on a worker thread. Leaving through an early return still runs the finally block,
        /// but skips OnQueryBatchFinished and the summary log at the end.
        /// </summary>
        private void DoExecuteQuery(SqlQueryItem[] queryInstances, DateTime started)
        {
            // One adapter from the current factory wraps every result set of the run as an
            // ICdlReader.
            var ad = DatabaseConnection.CurrentFactory.CreateDataAdapter();

            DispatchLogInfo("Query execution started");
            // ok and fail count batches, not result sets or databases.
            int ok = 0; int fail = 0;
            // Index given to each new result model. It advances once per result set that has
            // columns, including grouped ones.
            int resultCount =  0;

            // Models created during this run, kept apart from Results so that grouping can search
            // them without waiting for the UI updates.
            List<QueryResultViewModel> models = new List<QueryResultViewModel>();
            try
            {

                var databases = GetDatabases();
                foreach (var db in databases)
                {
                    // The subclass supplies one connection per database. It is not disposed here.
                    var connection = GetConnection(db);
                        foreach (var queryInstance in queryInstances)
                        {

                            var q = queryInstance.Sql;
                            if(!string.IsNullOrEmpty(queryInstance.LogMessage))
                            {
                                DispatchLogInfo(queryInstance.LogMessage);
                            }

                            foreach (var query in DbShell.Driver.Common.Sql.GoSplitter.GoSplit(q))
                            {
                                if (_isStopping)
                                {
                                    DispatchLogInfo("Query execution stopped");
                                    return;
                                }

                                // возможно, запрос отменили
                                if (_executeStarted != started)
                                    return;
                                // Recorded before the whitespace check, so it also moves past
                                // empty batches.
                                _queryStartLine = query.StartLine;
                                if (!String.IsNullOrWhiteSpace((string)query))
                                {
                                    InvokeChangedStatus();
                                    using (DbCommand cmd = connection.CreateCommand())
                                    {
                                        // The configured timeout is truncated to whole seconds.
                                        cmd.CommandTimeout = (int)ConnectionSettings.Default.CommandTimeout.TotalSeconds;
                                        // The token is checked again just before the command is
                                        // published, so StopExecution cannot cancel a command that
                                        // belongs to an abandoned run.
                                        if (_executeStarted != started)
                                            return;
                                        _currentExecutingCommand = cmd;
                                        try
                                        {
                                            cmd.CommandText = (string)query;
                                            cmd.Transaction = GetTransaction(db);
                                            InvokeChangedStatus();
                                            
                                            using (DbDataReader dr = ExecuteReader(cmd))
                                            {
                                                do
                                                {
                                                    //в цикле, т.к. может быть set nocount off и возвращается много результатов
                                                    if (_isStopping)
                                                    {
                                                        // The stop check runs before each result set as well
                                                        // as before each row.
                                                        DispatchLogInfo("Query execution stopped");
                                                        return;
                                                    }
                                                    // The adapter wraps only the current result set and
                                                    // is disposed per set, while dr stays open for
                                                    // NextResult.
                                                    using (ICdlReader icdlreader = ad.AdaptReader(dr, true))
                                                    {
                                                        QueryResultInfo info = dr.GetQueryResultInfo();
                                                        // Result sets with no columns, such as those from an
                                                        // UPDATE, get no grid. continue jumps to the
                                                        // NextResult test and skips resultCount++.
                                                        if (icdlreader.Structure == null || icdlreader.Structure.ColumnCount == 0)
                                                            continue;
                                                        SqliteStorage fileData = null;
                                                        QueryResultViewModel resultModel = null;
                                                        // The structure is cloned so that the extra columns
                                                        // do not alter the reader's own structure.
                                                        TableInfo t = icdlreader.Structure.CloneTable(null);
                                                        if (AddDbInfo)
                                                        {
                                                            t.Columns.Add(new ColumnInfo(t) { Name = "Server", CommonType = new DbTypeString() });
                                                            t.Columns.Add(new ColumnInfo(t) { Name = "Database", CommonType = new DbTypeString() });
                                                            info.Columns.Add(new QueryResultColumnInfo() { Name = "Server" });
                                                            info.Columns.Add(new QueryResultColumnInfo() { Name = "Database" });
                                                        }
                                                        
                                                        // Takes the first earlier model whose columns match
                                                        // by count and name in order. Column types are not
                                                        // compared.
                                                        if (GroupResults)
                                                        {
                                                            foreach (var m in models)
                                                            {
                                                                if (CompatibleStructure(m.Structure, t))
                                                                {
                                                                    resultModel = m;
                                                                    fileData = resultModel.RowsModel.FileData;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        if (fileData == null)
                                                        {

                                                            fileData = new SqliteStorage(t, null);
                                                            resultModel = new QueryResultViewModel(fileData, resultCount, info, ChangeSetClient, RelatedConnection);
                                                            models.Add(resultModel);
                                                            // The carried-over hidden columns apply only while
                                                            // Results is still empty. If any remain hidden, the
                                                            // column manager is shown.
                                                            if (Results.Count == 0 && _hiddenColumnsInColumnManagerOfFirstResult != null)
                                                            {
                                                                // копируем скрытое состояние предыдущего результата
                                                                resultModel.RowsModel.HiddenColumnsInColumnManager.AddRange(_hiddenColumnsInColumnManagerOfFirstResult);
                                                                if (resultModel.RowsModel.HiddenColumnsInColumnManager.Any())
                                                                    resultModel.RowsModel.IsColumnManagerVisible = true;
                                                            }
                                                            // The model is redisplayed before subscribing, so
                                                            // its initial state raises no RowsText forwarding.
                                                            resultModel.RowsModel.Redisplay();
                                                            resultModel.RowsModel.PropertyChanged += RowsModel_PropertyChanged;
                                                            InvokableAction(() =>
                                                            {
                                                                // возможно, запрос отменили
                                                                if (started != _executeStarted)
                                                                    return;

                                                                // The token check above drops the add if a later run
                                                                // has replaced the stamp by the time this action
                                                                // runs.
                                                                Results.Add(resultModel);
                                                                // The first-result hook and the selection of index 0
                                                                // fire only for the first result, and only while
                                                                // _isError is false.
                                                                if (Results.Count == 1 && !_isError)
                                                                {
                                                                    OnFirstResultCreated();
                                                                    CurrentResultIndex = 0;
                                                                }
                                                            }
                                                                );
                                                        }
                                                        // Rows are flushed and the view reloads once more
                                                        // than 10 rows were written since the last flush and
                                                        // over a second has passed. For example, 5 rows over
                                                        // 3 seconds wait for the final flush, while 500 rows
                                                        // in half a second wait until the one-second mark.
                                                        int lastFlushedRowIndex = 0;
                                                        var lastFlushedTime = DateTime.Now;
                                                        while (icdlreader.Read())
                                                        {
                                                            if (_isStopping)
                                                            {
                                                                DispatchLogInfo("Query execution stopped");
                                                                return;
                                                            }
                                                            // Without AddDbInfo, the reader itself serves as the
                                                            // record to write.
                                                            ICdlRecord recordToWrite = icdlreader;
                                                            if (AddDbInfo)
                                                            {
                                                                // The record has slots for t's columns, so the two
                                                                // extra values go right after the reader's. With 3
                                                                // reader columns, Server lands at index 3 and
                                                                // Database at 4.
                                                                var newRecord = new ArrayDataRecord(t);
                                                                icdlreader.GetValues(newRecord.Values);
                                                                newRecord.Values[icdlreader.FieldCount] = db.Server;
                                                                newRecord.Values[icdlreader.FieldCount + 1] = db.DatabaseName;
                                                                recordToWrite = newRecord;
                                                            }
                                                            fileData.Write(recordToWrite);
                                                            lastFlushedRowIndex++;
                                                            if (lastFlushedRowIndex > 10 && DateTime.Now - lastFlushedTime > TimeSpan.FromSeconds(1))
                                                            {
                                                                fileData.Flush();
                                                                InvokableAction(() => resultModel.RowsModel.LoadAddedStorageData());
                                                                InvokableAction(OnChangedRowsText);
                                                                lastFlushedRowIndex = 0;
                                                                lastFlushedTime = DateTime.Now;
                                                            }

                                                        }
                                                        // Writes whatever arrived after the last periodic
                                                        // flush.
                                                        fileData.Flush();

                                                        InvokableAction(() => resultModel.RowsModel.LoadAddedStorageData());
                                                        InvokableAction(OnChangedRowsText);
                                                    }
                                                    resultCount++;

                                                }
                                                while ((dr).NextResult());


                                                // RecordsAffected is read only after every result
                                                // set of the batch has been consumed.
                                                DispatchLogInfo(string.Format("Query executed, {0} records affected", (dr).RecordsAffected));
                                                InvokeChangedStatus();
                                                InvokableAction(OnChangedRowsText);
                                            }
                                            ok++;

                                        }
                                        catch (Exception exc)
                                        {
                                            // возможно, запрос отменили
                                            if (_executeStarted != started)
                                                return;

                                            // A run already replaced by a later one returns above
                                            // without reporting. Otherwise, with UseTransactions
                                            // the error is logged as finished and rethrown, which
                                            // aborts the remaining batches and databases. Without
                                            // it, the error is reported and the loop goes on.
                                            _isError = true;
                                            if (UseTransactions)
                                            {
                                                DispatchLogMessage("Query finished with error", ExecutableMessageType.Finish);
                                                throw;
                                            }

                                            if (exc is SqlException)
                                                DispatchSqlException((SqlException)exc);
                                            else
                                                DispatchLogError(exc.Message);
                                            fail++;
                                            // The switch to the messages tab is queued on the
                                            // application dispatcher at Input priority instead of
                                            // running on this worker thread.
                                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(GoToMessagesTab));
                                        }
                                    }
                                }
                            }
                        }
                }
            }
            finally
            {
                // Only the run that still owns the stamp resets the shared flags, so a newer run
                // keeps its own state. _executeFinished is set in every case.
                if (_executeStarted == started)
                {
                    _currentExecutingCommand = null;
                    _isExecuting = false;
                    _isStopping = false;
                }

                _executeFinished = DateTime.Now;

                InvokeChangedStatus();
            }
            // Reached only when the loops finish, whether or not some batches failed and were
            // counted in fail.
            OnQueryBatchFinished();
            DispatchLogMessage(string.Format("Query batch finished, OK={0}, FAIL={1}", ok, fail), ExecutableMessageType.Finish);

        }

        protected abstract DbConnection GetConnection(DatabaseProjectItem db);
        /// <summary>
        /// Names are compared with string inequality, which is case-sensitive. For example, columns
        /// (Id, Name) match (Id, Name) but not (id, Name) or (Name, Id).
        /// </summary>
        private bool CompatibleStructure(TableInfo existingStructure, TableInfo newStructure)
        {
            if (existingStructure.ColumnCount != newStructure.ColumnCount)
                return false;
            for (int i = 0; i < newStructure.ColumnCount; i++)
            {
                if (newStructure.Columns[i].Name != existingStructure.Columns[i].Name)
                    return false;
                    
            }

            return true;
        }


        bool StopEnabled()
        {
            // Enabled only while a run is active and no stop or cancel is already in progress.
            return _isExecuting && !_isStopping && !_isCancelling;
        }

        /// <summary>
        /// A running command is cancelled on another task under a fresh stamp. _isStopping is set
        /// in every case, so the worker quits at its next check even between commands.
        /// </summary>
        void StopExecution()
        {
            if (_currentExecutingCommand != null)
            {
                var started = DateTime.Now;
                _cancelingStarted = started;
                _isCancelling = true;
                StopCommandAsync(_currentExecutingCommand, started);
            }
            _isStopping = true;
        }

        /// <summary>
        /// Errors from Cancel are logged, not thrown. _isCancelling is cleared only if no newer
        /// cancel has replaced the stamp.
        /// </summary>
        async void StopCommandAsync(DbCommand cmd, DateTime started)
        {
            await Task.Run(()=>{
                try
                {
                    cmd.Cancel();
                    DispatchLogInfo("Query canceled");
                }
                catch (Exception exc)
                {
                    DispatchLogError(string.Format("Query cancel failed: {0}", exc.Message));
                }
                if (started == _cancelingStarted)
                    _isCancelling = false;
            });
        }

        public string RowsText
        {
            get {
                return GetRowsText(Results, CurrentResultIndex);
            }


        }

        /// <summary>
        /// Null results give null, and an index out of range or missing FileData gives "n/a". With
        /// a filter or a multi-selection the rows model's own text is used. Otherwise the storage
        /// row count is used, for example "120 rows".
        /// </summary>
        public static string GetRowsText(ObservableCollection<QueryResultViewModel> results, int currentResultIndex)
        {
            if (results == null)
                return null;
            if (currentResultIndex >= 0 && currentResultIndex < results.Count && results[currentResultIndex].FileData != null)
            {
                if (results[currentResultIndex].RowsModel.IsFilterDefined || results[currentResultIndex].RowsModel.IsMultiSelection)
                    return results[currentResultIndex].RowsModel.RowsText;
                else
                    return results[currentResultIndex].FileData.RowCount + " rows";
            }
            return "n/a";
        }
        /// <summary>
        /// Only a message from the current result's rows model triggers a RowsText change.
        /// </summary>
        void HandleChangedRowsText(RowsTextChanged obj)
        {
            if (CurrentResultIndex >= 0 && CurrentResultIndex < Results.Count && Results[CurrentResultIndex].FileData != null
                && obj.Model == Results[CurrentResultIndex].RowsModel)
            {
                OnChangedRowsText();
            }
        }

        /// <summary>
        /// The error icon is shown once any batch has set _isError.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "")]
        public virtual string StatusImage
        {
            get
            {
                if (_isError)
                    return "/Images/errorsmall.png";
                else
                    return "/Images/oksmall.png";
            }
        }

        /// <summary>
        /// True while any of the cancel, stop or execute flags is set, so the view stays busy until
        /// the background cancel ends.
        /// </summary>
        public override bool IsBusy
        {
            get
            {
                if (_isCancelling)
                    return true;
                if (_isStopping)
                    return true;
                if (_isExecuting)
                    return true;
                return false;
            }
        }
    }
}
