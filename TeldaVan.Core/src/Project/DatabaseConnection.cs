/*
 * Keeps one live connection object per database project item, tracks which one is current, and
 * runs the background analysis that loads and refreshes that database's structure. A static
 * DispatcherTimer ticks every second and calls Tick on every known connection; Tick and
 * RequestAnalysis call DoTick, which drains a queue of full or incremental AnalyseRequests one at
 * a time, awaiting database work run through Task.Run. Full analysis loads the structure in phases
 * and announces each through DatabaseStructureLoaded; incremental analysis asks the analyser for a
 * change set and downloads only what changed. Analysed data, statistics and structure live on the
 * project item, so a connection rebuilt around an item reuses its cached data. Static Current
 * helpers return null or defaults when no connection is selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Messages;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Relations;
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.SqlServer;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using TeldaVan.Core.AppObjects;
using System.Reflection;
using System.Diagnostics;
using DbShell.Common;
using DbShell.Core;
using Microsoft.Win32;
using DbShell.Core.Utility;
using System.Security.Cryptography;
using TeldaVan.Core.Project;
using System.Collections.Concurrent;

namespace TeldaVan.Core.Project
{
    public partial class DatabaseConnection : DatabaseConnectionBase
    {
        public ColumnFactorClassSet ColumnFactorClassSet;

        /// <summary>
        /// Cached format settings built by GetFormatProperties; ChangedOptions sets it back to null
        /// so the next call rereads SqlSettings.
        /// </summary>
        SqlFormatProperties _formatProps;
        DatabaseProjectItem _item;
        /// <summary>
        /// Filled on first use by WantVersion and handed to each analyser; it stays null until
        /// WantVersion has run.
        /// </summary>
        public DatabaseServerVersion ServerVersion;
        public DocumentViewModel LastActiveDocument;
        /// <summary>
        /// One instance per project item, shared by Switch, GetConnection and the timer; entries
        /// are added on demand and removed only by CloseAllConnections.
        /// </summary>
        static Dictionary<DatabaseProjectItem, DatabaseConnection> _existingConnections =
            new Dictionary<DatabaseProjectItem, DatabaseConnection>();
        /// <summary>
        /// Set by FullAnalysis, DoCheckChanges and DoDownloadUpdates on failure and cleared on
        /// their success; _isWarning means analysis finished but the analyser reported errors in
        /// _analyseErrors.
        /// </summary>
        bool _isError;
        bool _isWarning;
        /// <summary>
        /// Time the queue was last drained with at least one request; Tick compares it with
        /// UpdateCheckInterval and WasAnalysed tests it for null.
        /// </summary>
        DateTime? _lastAnalyse;
        /// <summary>
        /// Set by Start and cleared by Stop as this connection becomes or stops being Current; only
        /// while it is set does DoTick queue periodic change checks by itself.
        /// </summary>
        bool _startedTimer;
        /// <summary>
        /// Guards CheckAnalysed so the initial requests are queued once per instance; this differs
        /// from WasAnalysed, which needs a finished request.
        /// </summary>
        bool _wasAnalysed;
        string _errorMessage;
        string _errorDetail;
        /// <summary>
        /// Statistics from before the latest DoCheckChanges, kept so IncrementalAnalysis can tell
        /// whether row counts changed.
        /// </summary>
        DatabaseStatistics _lastStatistics;
        /// <summary>
        /// Analyser errors collected across the phases of a full analysis and added to by
        /// incremental downloads; cleared at the start of FullAnalysis.
        /// </summary>
        List<DatabaseAnalyserError> _analyseErrors = new List<DatabaseAnalyserError>();
        /// <summary>
        /// Per-connection memo for FindOrDeserializeAppObject, keyed by object key.
        /// </summary>
        Dictionary<string, AppObject> _appObjectCache = new Dictionary<string, AppObject>();
        /// <summary>
        /// Pending analysis requests, processed in order by DoTick; AddTask merges a new request
        /// into a queued one where it can instead of adding another.
        /// </summary>
        Queue<AnalyseRequest> _analyseQueue = new Queue<AnalyseRequest>();
        /// <summary>
        /// Request DoTick is working on; while it is non-null a drain is in progress, so a second
        /// DoTick returns at once.
        /// </summary>
        AnalyseRequest _currentRequest;
        DatabaseAnalysisState _analysisState;
        static DatabaseConnection _current;
        static Dictionary<string, List<string>> _databasesCache = new Dictionary<string, List<string>>();

        /// <summary>
        /// Status bar texts of running analyses across all connections, keyed by each request's
        /// start time; LoadingMessage summarises them.
        /// </summary>
        static Dictionary<DateTime, string> _loadingRequestMessages = new Dictionary<DateTime, string>();

        /// <summary>
        /// One queued analysis: whether it is full, its status text, an optional state set when it
        /// starts, and a TaskCompletionSource whose task the callers of AddTask await.
        /// </summary>
        class AnalyseRequest
        {
            public bool FullAnalyse;
            public TaskCompletionSource<object> TaskSource;
            public Task Task { get { return TaskSource.Task; } }
            public string StatusBarMessage;
            public DatabaseAnalysisState? SetState;
        }

        /// <summary>
        /// Single timer shared by every connection; the static constructor gives it a one-second
        /// interval and starts it.
        /// </summary>
        static DispatcherTimer _analyseTimer = new DispatcherTimer();

        /// <summary>
        /// Setting it posts DatabaseAnalysisStateChanged to the dispatcher at Input priority, so
        /// listeners hear of it asynchronously after the setter returns.
        /// </summary>
        public DatabaseAnalysisState AnalysisState {
            get {
                return _analysisState;
            }
            set {
                _analysisState = value;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    Messenger.Default.Send(new DatabaseAnalysisStateChanged() { Connection = this })));
            }
        }

        /// <summary>
        /// Timer handler that lets every loaded connection run its periodic check, whether or not
        /// it is current.
        /// </summary>
        static void _analyseTimer_Tick(object sender, EventArgs e)
        {
            foreach (var conn in _existingConnections.Values)
            {
                conn.Tick();
            }
        }

        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Runs once before the class is first used, so the analysis timer is running from the
        /// first access on.
        /// </summary>
        static DatabaseConnection()
        {
            _analyseTimer.Interval = TimeSpan.FromSeconds(1);
            _analyseTimer.Tick += _analyseTimer_Tick;
            _analyseTimer.Start();
        }

        public DatabaseConnection(DatabaseProjectItem item)
        {
            _item = item;
        }


        /// <summary>
        /// Read from the project item on every access rather than stored here.
        /// </summary>
        public StoredConnection Stored
        {
            get
            {
                return _item.GetConnection();
            }
        }

        public string FullConnectionString
        {
            get
            {
                return Stored.FullConnectionString;
            }
        }
        public override void Dispose()
        {
        }

        /// <summary>
        /// Opens a new SqlConnection on every call; the caller owns it and disposes it with using.
        /// </summary>
        public override System.Data.Common.DbConnection OpenConnection()
        {
            var result = new SqlConnection(Stored.GenerateConnectionString(true, true, true));
            result.Open();
            return result;
        }

        public static DatabaseConnection Current
        {
            get
            {
                return _current;
            }
        }

        /// <summary>
        /// Runs at ApplicationIdle after SwitchCore: announces the switch and the new current item,
        /// then pops in finally the wait message SwitchCore pushed, so it is removed even when a
        /// handler throws. Only after that are the server's database names refreshed and the
        /// backstage hidden.
        /// </summary>
        public static void AfterConnectionSwitch()
        {
            try
            {
                MainWindowModel.Instance.SendMessage(new ConnectionSwitch());
                if (_current != null)
                {
                    MainWindowModel.Instance.SendMessage(new ConnectionStateChanged() { ProjectItem = _current.Item });
                }
            }
            finally
            {
                MainWindowModel.Instance.PopWaitMessage();
            }
            if (_current != null)
            {
                _current.Item.ServerItem.ServerConnection.RefreshDatabases();
            }
            MainWindowModel.Instance.BackstageVisible = false;
        }

        /// <summary>
        /// Falls back to the SQL Server factory when nothing is current, so callers always get a
        /// factory.
        /// </summary>
        public static IDatabaseFactory CurrentFactory
        {
            get
            {

                if (Current != null)
                {
                    return Current.Stored.DatabaseFactory;
                }
                return SqlServerDatabaseFactory.Instance;
            }
        }

        /// <summary>
        /// Returns DatabaseInfo.Empty rather than null when no connection is current.
        /// </summary>
        public static DatabaseInfo CurrentStructure
        {
            get
            {
                if (Current != null)
                {
                    return Current.Structure;
                }
                return DatabaseInfo.Empty;
            }
        }

        public static DatabaseProjectItem CurrentItem
        {
            get
            {
                if (Current != null)
                {
                    return Current.Item;
                }
                return null;
            }

        }
        public static StoredConnection CurrentStored
        {
            get
            {
                if (Current != null)
                {
                    return Current.Stored;
                }
                return null;
            }
        }

        /// <summary>
        /// Null when no connection is current, otherwise the item's cascaded risk level.
        /// </summary>
        public static TeldaVan.Core.DbShellApi.DatabaseRiskLevel CurrentRiskLevel
        {
            get
            {
                if (Current == null)
                {
                    return null;
                }
                return Current.Item.RiskLevelObjectCascaded;
            }

        }

        public static DatabaseStatistics CurrentStatistics
        {
            get
            {
                if (Current != null)
                {
                    return Current.Statistics;
                }
                return null;
            }
        }

        public static ISqlDialect CurrentDialect
        {
            get
            {
                if (Current != null)
                {
                    return Current.Dialect;
                }
                return null;
            }

        }

        public NormalizedDatabaseConnectionInfo GetNormalizedConnectionInfo()
        {
            return new NormalizedDatabaseConnectionInfo(new DatabaseConnectionInfoHolder() { ConnectionString = "sqlserver://" + Item.FullConnectionString, LinkedInfo = Item.LinkedInfo });
        }


        /// <summary>
        /// Creates a new dialect from the stored factory on each access.
        /// </summary>
        public ISqlDialect Dialect
        {
            get
            {
                return Stored.DatabaseFactory.CreateDialect();
            }
        }

        public static ColumnFactorClassSet CurrentColumnFactorClassSet
        {
            get
            {
                if (Current != null)
                {
                    return Current.ColumnFactorClassSet;
                }
                return null;
            }
        }

        public static string CurrentProvider
        {
            get
            {
                if (Current != null)
                {
                    return "sqlserver://" + CurrentStored.GenerateConnectionString(true, true, true);
                }
                return null;
            }

        }



        /// <summary>
        /// Dereferences Current, so it throws NullReferenceException when no connection is current,
        /// as do the other Current-based script helpers.
        /// </summary>
        public static ISqlDumper CreateCurrentDumper(TextWriter tw, SqlFormatProperties props = null)
        {
            return Current.CreateDumper(tw, props);
        }

        /// <summary>
        /// Null props means the cached per-connection settings from GetFormatProperties; dialect
        /// and dumper both come from the server item's factory.
        /// </summary>
        public override ISqlDumper CreateDumper(TextWriter tw, SqlFormatProperties props = null)
        {
            if (props == null)
            {
                props = GetFormatProperties();
            }
            var sqlOut = new SqlOutputStream(DatabaseFactory.CreateDialect(), tw, props);
            return DatabaseFactory.CreateDumper(sqlOut, props);
        }

        /// <summary>
        /// Independent of any connection: uses the SQL Server factory and default
        /// SqlFormatProperties, so it works when nothing is current.
        /// </summary>
        public static ISqlDumper CreateDefaultDumper(TextWriter tw, SqlFormatProperties props = null)
        {
            if (props == null)
            {
                props = new SqlFormatProperties();
            }
            var factory = SqlServerDatabaseFactory.Instance;
            var sqlOut = new SqlOutputStream(factory.CreateDialect(), tw, props);
            return factory.CreateDumper(sqlOut, props);
        }

        /// <summary>
        /// Query result structures keyed by the exact query text; they live in the analysed data,
        /// and FullAnalysis clears them.
        /// </summary>
        Dictionary<string, QueryResultInfo> QueryResultCache
        {
            get
            {
                return Analysed.QueryResultCache;
            }
        }

        public bool IsError
        {
            get
            {
                return _isError;
            }
        }

        public bool IsWarning
        {
            get { return _isWarning; }
        }


        public override IDatabaseFactory DatabaseFactory
        {
            get
            {
                return Item.ServerItem.Connection.DatabaseFactory;
            }
        }

        /// <summary>
        /// Returns the result-set shape of a query, computing it once per query text. Linked
        /// servers are not queried and get null cached. Otherwise the query runs with SchemaOnly
        /// and KeyInfo, so the server reports columns and keys without returning rows. Any failure
        /// also caches null, so a failing query is not tried again until FullAnalysis clears the
        /// cache.
        /// </summary>
        public QueryResultInfo AnalyseQueryResult(string query)
        {
            lock (QueryResultCache)
            {
                if (QueryResultCache.ContainsKey(query))
                {
                    return QueryResultCache[query];
                }

            }
            if (IsLinkedServer)
            {
                lock (QueryResultCache)
                {
                    QueryResultCache[query] = null;
                }
                return null;
            }
            else
            {
                using (var connection = OpenConnection())
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = query;
                        try
                        {
                            using (var dr = cmd.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                            {
                                var info = dr.GetQueryResultInfo();
                                lock (QueryResultCache)
                                {
                                    QueryResultCache[query] = info;
                                }
                                return info;
                            }
                        }
                        catch (Exception)
                        {
                            lock (QueryResultCache)
                            {
                                QueryResultCache[query] = null;
                            }
                            return null;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Cache-only lookup: null both for queries never analysed and for ones whose analysis
        /// failed or hit a linked server.
        /// </summary>
        public QueryResultInfo GetQueryResultStructure(string query)
        {
            lock (QueryResultCache)
            {
                if (QueryResultCache.ContainsKey(query))
                {
                    return QueryResultCache[query];
                }

            }
            return null;
        }
        /// <summary>
        /// Deserializes each object key once per connection and returns the same instance
        /// afterwards.
        /// </summary>
        public AppObject FindOrDeserializeAppObject(string objectKey)
        {
            AppObject res;
            if (_appObjectCache.TryGetValue(objectKey, out res))
            {
                return res;
            }
            res = AppObject.DeserializeFromObjectKey(objectKey);
            _appObjectCache[objectKey] = res;
            return res;
        }

        /// <summary>
        /// Formats through a dumper for the current connection writing into a StringWriter, and
        /// returns the text written.
        /// </summary>
        public static string SqlFormat(SqlFormatProperties props, string format, params object[] pars)
        {
            StringWriter sw = new StringWriter();
            CreateCurrentDumper(sw, props).Put(format, pars);
            return sw.ToString();
        }
        /// <summary>
        /// Uses the current connection's format properties, so a current connection is required.
        /// </summary>
        public static string SqlFormat(string format, params object[] pars)
        {
            return SqlFormat(Current.GetFormatProperties(), format, pars);
        }

        /// <summary>
        /// Applies the current item's cascaded replacements one after another with plain string
        /// Replace; with a replacement "$(DB)" to "Sales", "USE $(DB)" becomes "USE Sales", and
        /// later replacements see the output of earlier ones. With no current connection the script
        /// is returned unchanged.
        /// </summary>
        public static string ReplaceScriptVariables(string script)
        {
            if (Current == null)
            {
                return script;
            }
            foreach (var repl in Current.Item.CascadeReplacements().ToArray())
            {
                script = script.Replace(repl.Key, repl.Value);
            }
            return script;
        }

        public static bool IsConnectionLoaded(DatabaseProjectItem item)
        {
            return _existingConnections.ContainsKey(item);
        }

        /// <summary>
        /// True only when the item has a connection and that connection has finished at least one
        /// analysis request.
        /// </summary>
        public static bool IsConnectionAnalysed(DatabaseProjectItem item)
        {
            return _existingConnections.ContainsKey(item) && _existingConnections[item].WasAnalysed;
        }

        public static List<DatabaseConnection> GetOpenedConnections()
        {
            return _existingConnections.Values.ToList();
        }


        /// <summary>
        /// Disposes each connection, forgets them all and clears Current without calling Stop or
        /// sending switch messages.
        /// </summary>
        public static void CloseAllConnections()
        {
            foreach (var connection in _existingConnections.Values)
            {
                connection.Dispose();
            }
            _existingConnections.Clear();
            _current = null;
        }

        /// <summary>
        /// Picks a table name in the default schema by appending 1, 2 and so on: when FindTableLike
        /// finds "Orders" and "Orders1", the result is "Orders2".
        /// </summary>
        public static NameWithSchema GenerateTableName(string name)
        {
            var struc = CurrentStructure;
            if (struc.FindTableLike(name) == null)
            {
                return new NameWithSchema(struc.DefaultSchema, name);
            }
            int n = 1;
            while (struc.FindTableLike(name + n) != null)
            {
                n++;
            }
            return new NameWithSchema(struc.DefaultSchema, name + n);
        }

        public static string GenerateCurrentScript(Action<ISqlDumper> func)
        {
            return Current.GenerateScript(func);
        }

        public static Task InvokeCurrentScript(Action<ISqlDumper> script)
        {
            return Current.InvokeScript(script);
        }

        /// <summary>
        /// Runs RunScript on the thread pool so the caller's thread is not held during the database
        /// round trips.
        /// </summary>
        public async Task InvokeScript(Action<ISqlDumper> script, bool transaction = true)
        {
            await Task.Run(() => RunScript(script, transaction));
        }

        public async Task InvokeScript(string sql, bool transaction = true)
        {
            await Task.Run(() => RunScript(sql, transaction));
        }

        public static void RunCurrentScript(Action<ISqlDumper> script)
        {
            Current.RunScript(script);
        }

        /// <summary>
        /// Executes whatever the callback writes to the dumper directly against a new connection.
        /// With transaction set, all commands share one transaction that is committed only after
        /// the callback returns; if it throws, Commit is skipped and the work is never committed.
        /// </summary>
        public void RunScript(Action<ISqlDumper> script, bool transaction = true)
        {
            using (var con = OpenConnection())
            {

                System.Data.Common.DbTransaction tran = null;
                if (transaction)
                {
                    tran = con.BeginTransaction();
                }
                var sqlOut = new ConnectionSqlOutputStream(con, tran, CurrentDialect);
                ISqlDumper dmp = Stored.DatabaseFactory.CreateDumper(sqlOut, SqlFormatProperties.Default);
                script(dmp);
                if (tran != null)
                {
                    tran.Commit();
                }
            }
        }
        /// <summary>
        /// Splits the text into batches with GoSplitter and runs them in order with
        /// ExecuteNonQuery, inside one transaction when requested; a failing batch stops the rest
        /// and skips the commit.
        /// </summary>
        public void RunScript(string sql, bool transaction = true)
        {
            using (var con = OpenConnection())
            {
                System.Data.Common.DbTransaction tran = null;
                if (transaction)
                {
                    tran = con.BeginTransaction();
                }
                foreach (var query in GoSplitter.GoSplit(sql))
                {
                    var cmd = con.CreateCommand();
                    cmd.Transaction = tran;
                    cmd.CommandText = query.Data;
                    cmd.ExecuteNonQuery();
                }
                if (tran != null)
                {
                    tran.Commit();
                }
            }
        }
        /// <summary>
        /// Steps in order: hide the backstage, return a completed task if nothing changes, let open
        /// documents refuse closing, stop the old connection's periodic checks, set and start the
        /// new one, and push a wait message that AfterConnectionSwitch pops. The returned task
        /// completes once AfterConnectionSwitch has run at ApplicationIdle priority.
        /// </summary>
        static Task SwitchCore(DatabaseConnection value)
        {
            if (value != null)
            {
                MainWindowModel.Instance.BackstageVisible = false;
            }
            if (Current == value)
            {
                return Task.FromResult<object>(null);
            }



            // If closing documents is refused, AbortSwitchConnection throws, so the switch stops here.
            if (!MainWindowModel.Instance.AllowCloseConnection(x => x.WillBeClosedOnConnectionSwitch))
            {
                MainWindowModel.Instance.AbortSwitchConnection();
            }
            if (_current != null)
            {
                _current.Stop();
            }
            _current = value;
            if (_current != null)
            {
                _current.Start();
            }
            MainWindowModel.Instance.PushWaitMessage("Switching connection...");
            // Usage statistics receive only the hash code of the connection string.
            if (value != null && value.FullConnectionString != null)
            {
                UsageStats.Add("SwitchConnection").Set("Connection", value.FullConnectionString.GetHashCode());
            }

            MainWindowModel.Instance.NotifyChangedStatus();
            return Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(AfterConnectionSwitch)).Task;
        }

        /// <summary>
        /// Reuses or creates the item's connection and queues its first analysis before switching;
        /// a null item switches to no connection.
        /// </summary>
        public static Task Switch(DatabaseProjectItem item)
        {
            if (item == null)
            {
                return SwitchCore(null);
            }
            DatabaseConnection conn;
            if (_existingConnections.ContainsKey(item))
            {
                conn = _existingConnections[item];
            }
            else
            {
                conn = new DatabaseConnection(item);

                _existingConnections[item] = conn;
            }
            conn.CheckAnalysed();
            return SwitchCore(conn);
        }

        /// <summary>
        /// Like Switch but without making the connection current or queuing analysis; a null item
        /// returns Current, which may itself be null.
        /// </summary>
        public static DatabaseConnection GetConnection(DatabaseProjectItem item)
        {
            if (item == null)
            {
                return Current;
            }
            if (!_existingConnections.ContainsKey(item))
            {
                var conn = new DatabaseConnection(item);

                _existingConnections[item] = conn;
            }
            return _existingConnections[item];
        }

        /// <summary>
        /// Null linked info returns this connection; a link the item cannot resolve returns null.
        /// </summary>
        public DatabaseConnection GetLinkedConnection(LinkedDatabaseInfo linkedInfo)
        {
            if (linkedInfo == null)
            {
                return this;
            }
            var item = Item.GetLinkedConnection(linkedInfo);
            if (item == null)
            {
                return null;

            }
            return GetConnection(item);
        }

        /// <summary>
        /// An error yields its single message; a warning yields all analyser messages joined with
        /// CRLF; otherwise null. GetErrorDetail follows the same rule for details.
        /// </summary>
        public string GetErrorMessage()
        {
            if (_isError)
            {
                return _errorMessage;
            }
            else if (_isWarning)
            {
                return _analyseErrors.Select(x => x.Message).CreateDelimitedText("\r\n");
            }

            return null;
        }

        public string GetErrorDetail()
        {
            if (_isError)
            {
                return _errorDetail;
            }
            else if (_isWarning)
            {
                return _analyseErrors.Select(x => x.Detail).CreateDelimitedText("\r\n");
            }
            return null;
        }


        /// <summary>
        /// The prefix is the factory's first identifier, so First throws InvalidOperationException
        /// if the factory lists none.
        /// </summary>
        public override string ProviderString
        {
            get { return Stored.DatabaseFactory.Identifiers.First() + "://" + Item.FullConnectionString; }
        }

        /// <summary>
        /// Queues the first analysis once per instance. Without analysed data one full download
        /// runs under FirstFullDownload. With cached data an incremental update runs first under
        /// CachedAndWatingForFirstUpdate, then a full pass titled "Checking database
        /// consistency..." ends in Ready.
        /// </summary>
        public void CheckAnalysed()
        {
            if (_wasAnalysed)
            {
                return;
            }
            _wasAnalysed = true;
            if (!_item.HasAnalysedData)
            {
                _item.AnalysedData = new ConnectionAnalysedData();
                AddTask(true, SetState: DatabaseAnalysisState.FirstFullDownload);
            }
            else
            {
                AddTask(false, SetState: DatabaseAnalysisState.CachedAndWatingForFirstUpdate);
                AddTask(true, "Checking database consistency...", SetState: DatabaseAnalysisState.Ready);
            }
        }

        /// <summary>
        /// Queues a request and starts processing at once instead of waiting for the timer; the
        /// task completes when that request, or the queued one it merged into, has finished.
        /// </summary>
        public override Task RequestAnalysis(bool requireFull = false)
        {
            var res = AddTask(requireFull);
            DoTick();
            return res;
        }

        /// <summary>
        /// A new incremental request returns the task of the first queued request of either kind,
        /// and a full request returns the first queued full one; only when nothing matches is a new
        /// request queued, and then the given message and state are used. The default text depends
        /// on the kind, e.g. "Loading Sales structure..." for a full load of database Sales.
        /// </summary>
        private Task AddTask(bool full, string statusbarMessage = null, DatabaseAnalysisState? SetState = null)
        {
            foreach (var elem in _analyseQueue)
            {
                if (full && elem.FullAnalyse || !full)
                {
                    return elem.Task;
                }
            }

            if (statusbarMessage == null)
            {
                statusbarMessage = full ? "Loading " + Item.DatabaseName + " structure..."
                   : "Downloading updates " + Item.DatabaseName + " ...";
            }

            var req = new AnalyseRequest
            {
                FullAnalyse = full,
                StatusBarMessage = statusbarMessage,
                TaskSource = new TaskCompletionSource<object>(),
                SetState = SetState
            };
            _analyseQueue.Enqueue(req);
            return req.Task;
        }

        /// <summary>
        /// Called every second by the timer; it does work only when nothing was analysed yet or
        /// UpdateCheckInterval has passed since the last drain.
        /// </summary>
        void Tick()
        {
            if (!_lastAnalyse.HasValue || (DateTime.Now - _lastAnalyse.Value) >= ConnectionSettings.Default.UpdateCheckInterval)
            {
                DoTick();
            }
        }

        /// <summary>
        /// True after the first drained request, not when analysis has merely started.
        /// </summary>
        public bool WasAnalysed
        {
            get { return _lastAnalyse != null; }
        }

        /// <summary>
        /// Full analysis if the item has no analysed data yet, incremental otherwise.
        /// </summary>
        public Task InitialAnalyse()
        {
            return AddTask(!Item.HasAnalysedData);
        }


        /// <summary>
        /// The _currentRequest check keeps a second call from interleaving with an active drain.
        /// With an empty queue and a started connection, a periodic check is queued: full while
        /// LastUpdateStructure is unset, incremental otherwise. Each request's task is completed in
        /// finally, even when its analysis throws, and _lastAnalyse changes only if something ran.
        /// </summary>
        async void DoTick()
        {
            if (_currentRequest != null)
            {
                return;
            }
            if (_analyseQueue.Count == 0 && _startedTimer)
            {
                AddTask(!Analysed.LastUpdateStructure.HasValue, SetState: DatabaseAnalysisState.CheckingForChanges);
            }
            bool anyExecuted = false;
            while (_analyseQueue.Any())
            {
                AnalyseRequest elem = _analyseQueue.Dequeue();
                try
                {
                    _currentRequest = elem;
                    if (elem.SetState != null)
                    {
                        AnalysisState = elem.SetState.Value;
                    }
                    if (elem.FullAnalyse)
                    {
                        await FullAnalysis();
                    }
                    else
                    {
                        await IncrementalAnalysis();
                    }
                }
                finally
                {
                    elem.TaskSource.SetResult(null);
                    _currentRequest = null;
                }
                anyExecuted = true;
            }
            if (anyExecuted)
            {
                _lastAnalyse = DateTime.Now;
            }

        }

        /// <summary>
        /// Loads one phase on the thread pool, then after the await merges it into the cached
        /// structure, relinks it, adds the phase to the LoadedPhases flags and announces it, so
        /// listeners see partial structure before later phases finish.
        /// </summary>
        async Task ProcessLoadPhase(DatabaseAnalysePhase phase)
        {
            var nstruc = await Task.Run(() => DoFullLoadStructurePhase(phase));
            Analysed.Structure.AssignPhaseData(nstruc, phase);
            Analysed.Structure.AfterLoadLink();
            Analysed.LoadedPhases |= phase;
            SendDatabaseStructureLoaded(phase);
        }

        /// <summary>
        /// Clears the query cache and analyser errors, announces phase None, reads the server
        /// version, then loads the four phases in fixed order before statistics and the final
        /// LoadingFinished message. On failure the error fields are set and logged and
        /// LastUpdateStructure is left as it was; either way the status text is removed and the
        /// state returns to Ready.
        /// </summary>
        async Task FullAnalysis()
        {
            var timestamp = DateTime.Now;
            lock (QueryResultCache) // musí být exklusivně
            {
                QueryResultCache.Clear();
            }
            SetRequestMessage(timestamp, _currentRequest.StatusBarMessage);
            try
            {
                _analyseErrors.Clear();
                SendDatabaseStructureLoaded(DatabaseAnalysePhase.None);
                await Task.Run(() => WantVersion());
                await ProcessLoadPhase(DatabaseAnalysePhase.BasicObjectNames);
                await ProcessLoadPhase(DatabaseAnalysePhase.ObjectColumnList);
                await ProcessLoadPhase(DatabaseAnalysePhase.ProcedureParameters);
                await ProcessLoadPhase(DatabaseAnalysePhase.GeneratedObjects);
                await Task.Run(() => DoFullAnalyseFinish());
                SendDatabaseStructureLoaded(DatabaseAnalysePhase.LoadingFinished);
                SendConnectionStats();

                // Success clears the error; a warning remains if any phase reported analyser
                // errors.
                _isError = false;
                _isWarning = _analyseErrors.Any();
            }
            catch (Exception err)
            {
                _isError = true;
                _isWarning = false;
                _errorMessage = err.Message;
                _errorDetail = err.ToString();
                _log.Error("DBSH-00203 Failed to analyse connection " + Item.UserFriendlyName, err);
            }
            SetRequestMessage(timestamp, null);
            if (!_isError)
            {
                Analysed.LastUpdateStructure = DateTime.Now;
            }
            AnalysisState = DatabaseAnalysisState.Ready;
        }

        /// <summary>
        /// Reports object counts to usage statistics; the two maxima are set only for non-empty
        /// collections because Max throws on an empty sequence.
        /// </summary>
        private void SendConnectionStats()
        {
            if (Analysed.Statistics == null || Analysed.Structure == null)
            {
                return;
            }
            var factStructure = Analysed.Structure;
            var factStats = Analysed.Statistics;
            if (!UsageStats.Allowed)
            {
                return;
            }
            var evt = (UsageStats.Add("DatabaseStats").Set("Connection", FullConnectionString.GetHashCode())
                .Set("TableCount", factStructure.Tables.Count)
                .Set("ViewCount", factStructure.Views.Count)
                .Set("ProcedureCount", factStructure.StoredProcedures.Count)
              .Set("FunctionCount", factStructure.Functions.Count));
            if (factStructure.Tables.Any())
            {
                evt.Set("MaxColumns", factStructure.Tables.Max(x => x.ColumnCount));
            }
            if (factStats.TablesSizes.RowCount.Any())
            {
                evt.Set("MaxRows", factStats.TablesSizes.RowCount.Max(x => x.Value));
            }
        }


        /// <summary>
        /// Exceptions from message handlers are logged and shown but not rethrown, so a failing
        /// listener does not abort the analysis.
        /// </summary>
        private void SendDatabaseStructureLoaded(DatabaseAnalysePhase phase)
        {
            try
            {
                MainWindowModel.Instance.SendMessage(new DatabaseStructureLoaded() { ProjectItem = _item, Phase = phase });
            }
            catch (Exception err)
            {
                _log.Error("DBSH-00204 Error refreshing anasysis state", err);
                Dialog.ShowError(err, true);
            }
        }

        /// <summary>
        /// Runs on the thread pool after the last phase: table sizes into Statistics, the
        /// full-loaded flag, the result shapes of portable views through AnalyseQueryResult, which
        /// refills the cleared cache, and finally the saved structure.
        /// </summary>
        protected void DoFullAnalyseFinish()
        {
            using (var conn = OpenConnection())
            {
                Analysed.Statistics = new DatabaseStatistics()
                {
                    TablesSizes = Stored.DatabaseFactory.CreateStatisticsProvider().GetTableSizes(conn, Stored.LinkedInfo)
                };
            }

            Analysed.IsFullLoaded = true;
            Analysed.LastUpdateStructure = DateTime.Now;

            DoAnalysePortableViewsStructure();

            _item.SaveStructure();
        }

        /// <summary>
        /// Runs one analyser phase on its own connection and returns only that phase's data; the
        /// analyser's errors are added to _analyseErrors.
        /// </summary>
        private DatabaseInfo DoFullLoadStructurePhase(DatabaseAnalysePhase phase)
        {
            using (var conn = OpenConnection())
            {
                using (var analyser = Stored.DatabaseFactory.CreateAnalyser())
                {
                    analyser.ServerVersion = ServerVersion;
                    analyser.Connection = conn;
                    analyser.DatabaseName = Stored.Database;
                    analyser.LinkedServerName = Stored.LinkedServer;
                    analyser.Phase = phase;
                    analyser.FullAnalysis();
                    _analyseErrors.AddRange(analyser.Errors);
                    return analyser.Structure;
                }
            }

        }

        /// <summary>
        /// Refreshes the server's database list, checks for changes, sends RowCountsLoaded when the
        /// new statistics differ from the previous ones, and downloads objects only when the change
        /// set has items. A null change set means the check failed and set _isError; then
        /// LastUpdateStructure and the DatabaseStructureLoaded message are skipped.
        /// </summary>
        private async Task IncrementalAnalysis()
        {
            var timestamp = DateTime.Now;
            Item.ServerItem.ServerConnection.RefreshDatabases();
            SetRequestMessage(timestamp, "Checking for changes...");
            var changeSet = await Task.Run(() => DoCheckChanges());
            if (Analysed != null && Analysed.Statistics != null)
            {
                if (Analysed.Statistics.HasDifferences(_lastStatistics))
                {
                    MainWindowModel.Instance.SendMessage(new TeldaVan.Core.Messages.RowCountsLoaded() { ProjectItem = _item });
                }

            }

            SetRequestMessage(timestamp, null);
            if (changeSet != null)
            {


                if (changeSet.Items.Count > 0)
                {
                    AnalysisState = DatabaseAnalysisState.DownloadingUpdates;
                    SetRequestMessage(timestamp, "Downloading updates...");
                    var newStructure = await Task.Run(() => DoDownloadUpdates(changeSet));
                    if (newStructure != null)
                    {
                        Analysed.Structure = newStructure;
                        _item.SaveStructure();
                    }
                }
            }
            if (!_isError)
            {
                Analysed.LastUpdateStructure = DateTime.Now;
                MainWindowModel.Instance.SendMessage(new DatabaseStructureLoaded() { ChangeSet = changeSet, ProjectItem = _item });
            }


            SetRequestMessage(timestamp, null);
            AnalysisState = DatabaseAnalysisState.Ready;

        }

        /// <summary>
        /// Loads the server version once per connection instance; later calls do nothing.
        /// </summary>
        void WantVersion()
        {
            if (ServerVersion == null)
            {
                using (var conn = OpenConnection())
                {
                    var isrv = Stored.DatabaseFactory.CreateDatabaseServerInterface();
                    isrv.Connection = conn;
                    ServerVersion = isrv.GetVersion();
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool. Keeps the previous statistics in _lastStatistics before
        /// replacing them, which IncrementalAnalysis needs for its comparison; any exception sets
        /// the error state and returns null.
        /// </summary>
        DatabaseChangeSet DoCheckChanges()
        {
            try
            {
                WantVersion();
                using (var conn = OpenConnection())
                {
                    using (var analyser = Stored.DatabaseFactory.CreateAnalyser())
                    {
                        analyser.ServerVersion = ServerVersion;
                        analyser.Connection = conn;
                        analyser.DatabaseName = Stored.Database;
                        analyser.LinkedServerName = Stored.LinkedServer;
                        analyser.Structure = Analysed.Structure;
                        analyser.GetModifications();
                        _lastStatistics = Analysed.Statistics;
                        Analysed.Statistics = new DatabaseStatistics()
                        {
                            TablesSizes = Stored.DatabaseFactory.CreateStatisticsProvider().GetTableSizes(conn, Stored.LinkedInfo)
                        };
                        _isError = false;
                        return analyser.ChangeSet;
                    }
                }
            }
            catch (Exception err)
            {
                _isError = true;
                _isWarning = false;
                _errorMessage = err.Message;
                _errorDetail = err.ToString();
                _log.Error("LGM-00000 Failed checking changes of connection " + Item.UserFriendlyName, err);
                return null;
            }
        }

        /// <summary>
        /// The analyser works on a clone, so Analysed.Structure changes only when the caller
        /// assigns the result; on failure null is returned and the cached structure stays.
        /// </summary>
        DatabaseInfo DoDownloadUpdates(DatabaseChangeSet changeSet)
        {
            try
            {
                WantVersion();
                using (var conn = OpenConnection())
                {
                    using (var analyser = Stored.DatabaseFactory.CreateAnalyser())
                    {
                        analyser.ServerVersion = ServerVersion;
                        analyser.Connection = conn;
                        analyser.DatabaseName = Stored.Database;
                        analyser.LinkedServerName = Stored.LinkedServer;
                        analyser.Structure = Analysed.Structure.CloneDatabase();
                        analyser.ChangeSet = changeSet;
                        analyser.IncrementalAnalysis();
                        _analyseErrors.AddRange(analyser.Errors);
                        _isError = false;
                        _isWarning = _analyseErrors.Any();
                        return analyser.Structure;
                    }
                }
            }
            catch (Exception err)
            {
                _isError = true;
                _isWarning = false;
                _errorMessage = err.Message;
                _errorDetail = err.ToString();
                _log.Error("LGM-00000 Failed downloading updates of connection " + Item.UserFriendlyName, err);
                return null;
            }
        }

        /// <summary>
        /// For each candidate flagged for analysis, computes the result shape of its content after
        /// script variables are replaced; results land in the query cache.
        /// </summary>
        public void DoAnalysePortableViewsStructure()
        {
            foreach (var item in DatabaseProject.Instance.PortableViewCandidates)
            {

                if (item.ShouldBeAnalysed)
                {
                    AnalyseQueryResult(ReplaceScriptVariables(item.Item.Content));
                }
            }
        }

        /// <summary>
        /// Null msg removes this request's entry, any other text sets it; the status bar refresh is
        /// posted at ApplicationIdle.
        /// </summary>
        void SetRequestMessage(DateTime req, string msg)
        {
            lock (_loadingRequestMessages)
            {
                if (msg == null)
                {
                    _loadingRequestMessages.Remove(req);
                }
                else
                {
                    _loadingRequestMessages[req] = msg;
                }
            }
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(MainWindowModel.Instance.NotifyChangedStatus));
        }

        /// <summary>
        /// A single entry shows its own text; two or more give e.g. "Analysing 2 databases"; none
        /// gives null.
        /// </summary>
        public static string LoadingMessage
        {
            get
            {
                lock (_loadingRequestMessages)
                {
                    if (_loadingRequestMessages.Count > 1)
                    {
                        return string.Format("Analysing {0} databases", _loadingRequestMessages.Count);
                    }
                    else if (_loadingRequestMessages.Any())
                    {
                        return _loadingRequestMessages.First().Value;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Start and Stop only toggle the flag that lets DoTick queue periodic checks; queued
        /// requests still run and the timer keeps calling Tick.
        /// </summary>
        public void Start()
        {
            _startedTimer = true;
        }

        public void Stop()
        {
            _startedTimer = false;

        }

        /// <summary>
        /// Statistics, Structure and Analysed all read the item's AnalysedData, so they reflect
        /// whatever the item holds, including data loaded from its cache.
        /// </summary>
        public DatabaseStatistics Statistics
        {
            get
            {
                return _item.AnalysedData.Statistics;
            }
        }

        public override DatabaseInfo Structure
        {
            get { return _item.AnalysedData.Structure; }
        }

        public override LinkedDatabaseInfo LinkedInfo
        {
            get { return Item.LinkedInfo; }
        }

        public ConnectionAnalysedData Analysed
        {
            get { return _item.AnalysedData; }
        }

        public DatabaseProjectItem Item
        {
            get
            {
                return _item;
            }
        }

        public bool IsLinkedServer
        {
            get { return Item.IsLinkedServer; }
        }

        /// <summary>
        /// Built once from SqlSettings and reused until ChangedOptions. Schema names are used when
        /// the connection is linked, when qualified names are set, or when the structure is not
        /// single-schema.
        /// </summary>
        public SqlFormatProperties GetFormatProperties()
        {
            if (_formatProps == null)
            {
                var settings = SqlSettings.Default;
                _formatProps = new SqlFormatProperties()
                {
                    IdentifierCase = settings.IdentifierCase,
                    UseSchema = IsLinkedServer || settings.QualifiedNames || !Structure.IsSingleSchema,
                    IdentifierQuoteMode = settings.QuoteIdentifiers ? SqlIdentifierQuoteMode.Always : SqlIdentifierQuoteMode.WhenNeeded,
                    Indentation = settings.Indentation,
                    SqlCommandCase = settings.KeywordCase == CharacterCase2.Lower ? DbShell.Driver.Common.AbstractDb.CharacterCase.Lower : DbShell.Driver.Common.AbstractDb.CharacterCase.Upper,
                };
            }
            return _formatProps;
        }

        /// <summary>
        /// Quotes only when the current dialect requires it; CurrentDialect is null without a
        /// current connection.
        /// </summary>
        public static string QuoteInNecessary(string ident)
        {
            if (SqlDumper.MustBeQuoted(ident, CurrentDialect))
            {
                return CurrentDialect.QuoteIdentifier(ident);
            }
            return ident;
        }
        public void ChangedOptions()
        {
            _formatProps = null;
        }
    }
}
