/*
 * Drives a live SQL Server profiler document: it creates a server-side trace through
 * RawTraceReader, reads events on a background thread, shows each one in the online grid and
 * writes it into the TraceHistory table of a local SQLite file. Start, Pause and Stop move a
 * single _status field through Stopped, Running and Paused, with ChangingStatus in between, and
 * the commands' CanExecute checks read that field. A paused trace is kept open and restarted, so
 * only Stop or a failed Start leaves _trace null and lets the next Start create a fresh trace with
 * the current event and filter settings. Filter and event settings are stored as packed XML in the
 * Variables table, and other non-default server traces can be counted and closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.SqlProfiler;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Common;
using log4net;
using System.Reflection;
using System.Xml;
using DbShell.Driver.Common.Utility;
using ICSharpCode.AvalonEdit.Document;
using System.IO;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace TeldaVan.Core.SqlProfiler
{
	public class SqlProfilerViewModel : SqliteDbDocumentModelBase
	{
		RawTraceReader _trace;
		static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		ServerProjectItem _serverItem;

		Thread _profileThread;
		SqlConnection _sqlConnection;

		public SqlProfilerTraceData TraceSource { get; private set; }

		public TraceFilters FiltersConfig { get; private set; } = new TraceFilters();
		public TraceEvents EventsConfig { get; private set; } = new TraceEvents();
		public OnlineTraceFastGridModel OnlineTraceModel { get; private set; }
		public OnlineMonitorFastGridModel OnlineMonitorModel { get; private set; }

		public ICommand StartCommand { get; private set; }
		public ICommand StopCommand { get; private set; }
		public ICommand PauseCommand { get; private set; }
		public ICommand ClearCommand { get; private set; }

		public TextDocument CurrentTraceCommandDocument { get; private set; } = new TextDocument();
		public TextDocument CurrentMonitorCommandDocument { get; private set; } = new TextDocument();

		/// <summary>
		/// Joins the SQL text of the selected grid rows, one per line, into the editor document; an
		/// empty list leaves the document empty.
		/// </summary>
		public void SetOnlineTraceSelection(List<int> rows) {
			var sb = new StringBuilder();
			foreach (var row in rows) {
				sb.AppendLine(OnlineTraceModel.GetSqlText(row));
			}
			this.CurrentTraceCommandDocument.Text = sb.ToString();
		}
		public void SetOnlineMonitorSelection(List<int> rows) {
			var sb = new StringBuilder();
			foreach (var row in rows) {
				sb.AppendLine(OnlineMonitorModel.GetSqlText(row));
			}
			this.CurrentMonitorCommandDocument.Text = sb.ToString();
		}

		/// <summary>
		/// Commands are enabled from _status, so while it is ChangingStatus none of Start, Stop and
		/// Pause can run; Clear has no condition.
		/// </summary>
		public SqlProfilerViewModel()
		{
			StartCommand = new RelayCommand((x) => Start(), (x) => _status == ProfilerStatus.Stopped || _status == ProfilerStatus.Paused);
			StopCommand = new RelayCommand((x) => Stop(), (x) => _status == ProfilerStatus.Running || _status == ProfilerStatus.Paused);
			PauseCommand = new RelayCommand((x) => Pause(), (x) => _status == ProfilerStatus.Running);
			ClearCommand = new RelayCommand((x) => Clear());

			OnlineTraceModel = new OnlineTraceFastGridModel(this);
			OnlineMonitorModel = new OnlineMonitorFastGridModel(this);

			ClearServerTracesCommand = new RelayCommand((x) => ClearServerTraces(), (x) => ServerTraceCount > 0);

			// Starts the count of other server traces without waiting for it, so ServerTraceCount
			// is 0 until that query returns.
			ReloadServerTraces();
		}

		/// <summary>
		/// While the trace is stopped or paused, the stored history is deleted and the grid source
		/// reloaded; while it runs, only the live grid is emptied and the rows already being
		/// written remain.
		/// </summary>
		private async void Clear()
		{
			if (_status == ProfilerStatus.Stopped || _status == ProfilerStatus.Paused) {
				await _locdb.RunDumperCommand(dmp =>
					dmp.PutCmd("^delete ^from TraceHistory")
				);
				TraceSource.ReloadData(forceReload: true);
			} else {
				OnlineTraceModel.Clear();
			}
		}

		/// <summary>
		/// The count runs on a worker thread; after the await, on the calling context, the count
		/// text and command states are refreshed so the clear button picks up the new number.
		/// </summary>
		async void ReloadServerTraces()
		{
			await Task.Run(() => DoReloadServerTraces());
		    CommandManager.InvalidateRequerySuggested();
			NotifyChanged("ServerTraceCount");
			NotifyChanged("ClearTracesMessage");
		}

		void DoReloadServerTraces()
		{
			try {
				using (var conn = OpenConnection()) {
					using (var cmd = conn.CreateCommand()) {
						// The profiler's own trace, _lastTraceId, is left out, so it is never
						// counted; before the first Start the value is 0.
						cmd.CommandText = $"SELECT COUNT(*) FROM sys.traces WHERE is_default=0 AND id<>{_lastTraceId}";
						ServerTraceCount = int.Parse(cmd.ExecuteScalar().ToString());
					}
				}
			} catch (Exception ex) {
				_log.Error("DBSH-00209 Error loading trace count", ex);
				ServerTraceCount = 0;
			}
		}

		public int ServerTraceCount { get; private set; }

		/// <summary>
		/// The wait message is cleared in finally even if the close fails, and the count is
		/// reloaded afterwards.
		/// </summary>
		async void ClearServerTraces()
		{
			SetWaitMessage("Cleaning pending traces");
			try {
				await Task.Run(() => DoClearServerTraces());
				ReloadServerTraces();
			} finally {
				ClearWaitMessage();
			}
		}

		void DoClearServerTraces()
		{
			try {
				using (var conn = OpenConnection()) {
					var traces = new List<Tuple<int, int>>();
					using (var cmd = conn.CreateCommand()) {
						cmd.CommandText = $"SELECT id,status FROM sys.traces WHERE is_default=0 AND id<>{_lastTraceId}";
						using (var r = cmd.ExecuteReader()) {
							while (r.Read()) {
								traces.Add(Tuple.Create(r.GetInt32(0), r.GetInt32(1)));
							}
						}
					}

					// Traces whose status reads 1 get StopTrace before CloseTrace; any other
					// status is closed directly.
					foreach (var tr in traces) {
						var trace = new RawTraceReader(conn, tr.Item1);
						if (tr.Item2 == 1) trace.StopTrace(conn);
						trace.CloseTrace(conn);
					}
						
				}
			} catch (Exception ex) {
				_log.Error("DBSH-00212 Error closing traces", ex);
				ServerTraceCount = 0;
			}
		}

		public string ClearTracesMessage
		{
			get
			{
				return $"Close {ServerTraceCount} traces";
			}
		}

		public ICommand ClearServerTracesCommand { get; private set; }

		/// <summary>
		/// A failed stop puts back the status held before ChangingStatus; a successful one has
		/// already set Stopped inside DoStop. Either way the history grid is reloaded, which shows
		/// rows committed when RunThread's transaction ends.
		/// </summary>
		private async void Stop()
		{
			if (!StopCommand.CanExecute(null)) return;
			var previousStatus = _status;
			_status = ProfilerStatus.ChangingStatus;
			NotifyChangedStatus();
			PushWaitMessage("Stopping profiler");
			try {
				await Task.Run(() => DoStop());
			} catch (Exception ex) {
				_log.Error("Error stopping profiler", ex);
				Dialog.Error($"Error stopping profiler: {ex.Message}");
				_status = previousStatus;
			} finally {
				ClearWaitMessage();
			}
			NotifyChangedStatus();
			TraceSource.ReloadData(forceReload: true);
		}
		/// <summary>
		/// Stops and closes the server trace, then waits for RunThread, then drops the trace and
		/// the connection it was created on, so the next Start creates a new trace.
		/// </summary>
		void DoStop()
		{
			using (var conn = OpenConnection())
			{
				_trace.StopTrace(conn);
				_trace.CloseTrace(conn);
				_trace.Close();
				if (_profileThread != null) _profileThread.Join();   // počkáme na ukončenie vlákna
				_profileThread = null;
				_trace = null;
				_sqlConnection.Close();
				_sqlConnection = null;
				_status = ProfilerStatus.Stopped;
			}


		}

		/// <summary>
		/// Unlike Stop, the trace object and its connection stay alive, so a later Start only
		/// restarts the same trace and keeps the settings it was created with.
		/// </summary>
		private async void Pause()
		{
			if (!PauseCommand.CanExecute(null)) return;
			var previousStatus = _status;
			_status = ProfilerStatus.ChangingStatus;
			OnlineTraceModel.Clear();
			PushWaitMessage("Pausing profiler");
			NotifyChangedStatus();
			try {
				await Task.Run(() => DoPause());
			} catch (Exception ex) {
				_log.Error("Error pausing profiler", ex);
				Dialog.Error($"Error pausing profiler: {ex.Message}");
				_status = previousStatus;
			} finally {
				ClearWaitMessage();
			}
			NotifyChangedStatus();
			TraceSource.ReloadData(forceReload: true);
		}

		void DoPause()
		{
			using (var conn = OpenConnection()) {
				_trace.StopTrace(conn);
				// Join returns only when RunThread's loop has ended, which happens once
				// TraceIsActive turns false or Next throws; its transaction is committed before
				// that.
				_profileThread.Join();
				_profileThread = null;
				_status = ProfilerStatus.Paused;
			}
		}

		/// <summary>
		/// The reader thread starts only after DoStart has succeeded. On failure the connection is
		/// disposed on a worker thread, errors from that are ignored, and _trace is cleared so the
		/// next attempt builds a new trace.
		/// </summary>
		private async void Start()
		{
			if (!StartCommand.CanExecute(null)) return;
			_status = ProfilerStatus.ChangingStatus;
			OnlineTraceModel.Clear();
			PushWaitMessage("Starting profiler");
			NotifyChangedStatus();
			try {
				try {
					await Task.Run(() => DoStart());
					_profileThread = new Thread(RunThread);
					_profileThread.IsBackground = true;
					// Runs as a lowest-priority background thread, so it does not keep the process
					// alive on exit.
					_profileThread.Priority = ThreadPriority.Lowest;
					_profileThread.Start();				
				} catch (Exception ex) {
					_log.Error("DBSH-00213 Error starting profiler", ex);
					Dialog.Error($"Error starting profiler: {ex.Message}");
					_profileThread = null;
					if (_sqlConnection != null) {
						try {
							await Task.Run(() => _sqlConnection.Dispose());
						} catch {
						}
						_sqlConnection = null;
					}
					_status = ProfilerStatus.Stopped;
					_trace = null;
				}
			} finally {
				ClearWaitMessage();
			}
			NotifyChangedStatus();
		}

		/// <summary>
		/// TraceIsOnline depends on _status, so every status change raises it together with the
		/// command requery.
		/// </summary>
		void NotifyChangedStatus()
		{
			NotifyChanged("TraceIsOnline");
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Reads events until the trace goes inactive or reading throws, writing all of them in one
		/// local transaction that is committed only when the loop ends. Each event is also pushed
		/// to the live grid straight away.
		/// </summary>
		void RunThread()
		{
			try {
				using (var conn = _locdb.OpenConnection()) {
					using (var tran = conn.BeginTransaction()) {
						var os = new ConnectionSqlOutputStream(conn, tran, _locdb.DatabaseFactory.CreateDialect());
						var dmp = _locdb.DatabaseFactory.CreateDumper(os, new SqlFormatProperties());

						while (_trace.TraceIsActive) {
							try {
								var ev = _trace.Next();
								if (ev != null) {
									// The fifteen %v placeholders pair in order with the fifteen
									// values after the format string; Duration is divided by 1000
									// into DurationMs, so 2500000 becomes 2500, and the event
									// class is stored both as its name from ProfilerEvents.Names
									// and as its number.
									dmp.PutCmd("^insert ^into TraceHistory (TraceId, TextData, DurationMs, EventClass, EventClassId," +
										" LoginName, DatabaseID, DatabaseName, ApplicationName, CPU, Reads, Writes, SPID, StartTime, EndTime) " +
										"^values (%v, %v, %v, %v, %v, %v, %v, %v, %v, %v, %v, %v, %v, %v, %v)",
										_lastTraceId, ev.TextData + "\n", ev.Duration / 1000, ProfilerEvents.Names[ev.EventClass], ev.EventClass,
										ev.LoginName, ev.DatabaseID, ev.DatabaseName, ev.ApplicationName, ev.CPU, ev.Reads, ev.Writes,
										ev.SPID, ev.StartTime, ev.EndTime);
									OnlineTraceModel.Push(ev);
								}
							} catch (Exception ex) {
								_log.Error("DBSH-00223 Exception raised when reading profile events", ex);
								break;
							}
						}

						tran.Commit();
					}
				}
			} catch (Exception ex) {
				_log.Error("DBSH-00224 Exception raised in profiler thread", ex);
			}
		}


		public SqlConnection OpenConnection()
		{
			return (SqlConnection)DatabaseConnection.GetConnection(RelatedConnection).OpenConnection();
		}

		/// <summary>
		/// Id of the trace this document created; written with every history row and left out of
		/// the server trace count and clearing.
		/// </summary>
		internal int _lastTraceId;

		void DoStart()
		{
			// A trace survives Pause, so after a pause it is only restarted; events and filters
			// are set once, right after creation.
			if (_trace == null) {
				_sqlConnection = OpenConnection();
				_trace = new RawTraceReader(_sqlConnection, 0);
				_trace.CreateTrace();
				_lastTraceId = _trace.TraceId;
				ApplyTraceSettings();
			}

			_trace.StartTrace();
			_status = ProfilerStatus.Running;
		}

		/// <summary>
		/// Each enabled event flag passes a fixed number and number list to SetEvent; disabled
		/// flags add nothing. Filters follow, and each one is combined with AND.
		/// </summary>
		void ApplyTraceSettings()
		{
			if (EventsConfig.LoginLogout) {
				_trace.SetEvent(14, new int[] {1, 11, 12, 14, 15});
				_trace.SetEvent(15, new int[] {18, 16, 17, 13, 11, 12, 14, 15, 10});
			}
			if (EventsConfig.ExistingConnection) {
				_trace.SetEvent(17,  new int[] {1, 12, 14, 15, 10 });
			}
			if (EventsConfig.BatchCompleted) {
				_trace.SetEvent(12,  new int[] {1, 11, 18, 16, 17, 13, 12, 14, 15, 35, 10});
			}
			if (EventsConfig.BatchStarting) {
				_trace.SetEvent(13,  new int[] {1, 11, 12, 14, 15, 35, 10});
			}
			if (EventsConfig.RPCStarting) {
				_trace.SetEvent(11,  new int[] {1, 11, 12, 14, 15, 35, 34, 10});
			}
			if (EventsConfig.RPCCompleted) {
				_trace.SetEvent(10,  new int[] {1, 11, 18, 16, 17, 13, 12, 14, 15, 35, 34, 10});
			}
			if (EventsConfig.SPStmtCompleted) {
				_trace.SetEvent(45,  new int[] {1, 11, 18, 16, 17, 13, 12, 14, 15, 35, 34, 22, 10});
			}
			if (EventsConfig.SPStmtStarting) {
				_trace.SetEvent(44,  new int[] { 1, 11, 18, 16, 17, 13, 12, 14, 15, 35, 34, 22, 10 });
			}
			if (EventsConfig.UserErrorMessage) {
				_trace.SetEvent(162, new int[] { 1, 11, 18, 12, 14, 35, 10 });
			}
			if (EventsConfig.BlockedProcessPeport) {
				_trace.SetEvent(137, new int[] { 1, 11, 18, 12, 14, 35, 10 });
			}
			if (EventsConfig.SQLStmtStarting) {
				_trace.SetEvent(40,  new int[] { 1, 11, 18, 16, 17, 13, 12, 14, 15, 35, 10 });
			}
			if (EventsConfig.SQLStmtCompleted) {
				_trace.SetEvent(41,  new int[] { 1, 11, 18, 16, 17, 13, 12, 14, 15, 35, 10 });
			}

			// nastavime filtre
			if (FiltersConfig.Duration != null) SetIntFilter(FiltersConfig.Duration * 1000, FiltersConfig.DurationFilterCondition, 13);
			// Duration above is multiplied by 1000 before filtering, so 250 becomes 250000,
			// matching the division by 1000 when rows are stored; the other numeric filters pass
			// their value unchanged.
			SetIntFilter(FiltersConfig.Reads, FiltersConfig.ReadsFilterCondition, 16);
			SetIntFilter(FiltersConfig.Writes, FiltersConfig.WritesFilterCondition, 17);
			SetIntFilter(FiltersConfig.CPU, FiltersConfig.CpuFilterCondition, 18);
			SetIntFilter(FiltersConfig.SPID, FiltersConfig.SPIDFilterCondition, 12);

			SetStringFilter(FiltersConfig.LoginName, FiltersConfig.LoginNameFilterCondition, 11);
			SetStringFilter(FiltersConfig.DatabaseName, FiltersConfig.DatabaseNameFilterCondition, 35);
			SetStringFilter(FiltersConfig.TextData, FiltersConfig.TextDataFilterCondition, 1);
			SetStringFilter(FiltersConfig.ApplicationName, FiltersConfig.ApplicationNameFilterCondition, 10);
		}

		void SetIntFilter(int? value, IntFilterCondition condition, int column)
		{
			// The condition's integer value indexes this array, so the enum order must match it: 0
			// Equal, 1 NotEqual, 2 GreaterThan, 3 LessThan.
			int[] conds = { ComparisonOperators.Equal, ComparisonOperators.NotEqual, ComparisonOperators.GreaterThan, ComparisonOperators.LessThan };
			// A null value adds no filter. Every filter is joined with AND.
			if (value != null) _trace.SetFilter(column, LogicalOperators.AND, conds[(int)condition], (long?)value);
		}

		void SetStringFilter(string value, StringFilterCondition condition, int column)
		{
			// Null or empty text adds no filter. Like maps to Like, and every other condition maps to
			// NotLike.
			if (!String.IsNullOrEmpty(value)) _trace.SetFilter(column, LogicalOperators.AND, (condition == StringFilterCondition.Like ? ComparisonOperators.Like : ComparisonOperators.NotLike), value);
		}

		/// <summary>
		/// TraceSource is created only once the document is added, and the saved configuration is
		/// loaded after that.
		/// </summary>
		public override async void AddedToDocuments()
		{
			base.AddedToDocuments();
			TraceSource = new SqlProfilerTraceData(this);
			NotifyChanged("TraceSource");
			await LoadConfiguration();
		}

		public override void Close()
		{
			base.Close();
			Stop();
			SaveConfiguration();
			OnlineMonitorModel.Close();
		}

		/// <summary>
		/// Each setting is removed and inserted again because Name is the primary key of Variables;
		/// both objects are saved as packed XML.
		/// </summary>
		async Task SaveConfiguration()
		{
			if (_locdb == null) return;
			XmlDocument filterssDoc = XmlTool.CreateDocument("Filters", false);
			XmlDocument eventsDoc = XmlTool.CreateDocument("Events", false);
			XmlTool.SaveProperties(FiltersConfig, filterssDoc.DocumentElement);
			XmlTool.SaveProperties(EventsConfig, eventsDoc.DocumentElement);

			await _locdb.RunDumperCommand(dmp => {
				dmp.PutCmd("delete from Variables where Name='EventsConfig';");
				dmp.PutCmd("delete from Variables where Name='FiltersConfig';");
				dmp.PutCmd("insert into Variables (Name, Value) values ('EventsConfig', %v)", XmlTool.GetPackedDocumentXml(eventsDoc));
				dmp.PutCmd("insert into Variables (Name, Value) values ('FiltersConfig', %v)", XmlTool.GetPackedDocumentXml(filterssDoc));
			});
		}

		/// <summary>
		/// A missing row leaves that object at its current values.
		/// </summary>
		async Task LoadConfiguration()
		{
			if (_locdb == null) return;
			var filtersStr = (await _locdb.ExecuteScalar("select Value from Variables where Name='FiltersConfig'"))?.ToString();
			var eventsStr = (await _locdb.ExecuteScalar("select Value from Variables where Name='EventsConfig'"))?.ToString();
			if (filtersStr != null) {
				XmlDocument filterssDoc = new XmlDocument();
				filterssDoc.LoadXml(filtersStr);
				XmlTool.LoadProperties(FiltersConfig, filterssDoc.DocumentElement);
			}
			if (eventsStr != null) {
				XmlDocument eventsDoc = new XmlDocument();
				eventsDoc.LoadXml(eventsStr);
				XmlTool.LoadProperties(EventsConfig, eventsDoc.DocumentElement);
			}
		}

		/// <summary>
		/// The local SQLite file lives at the project item's path.
		/// </summary>
		public SqlProfilerViewModel(SqlProfilerProjectItem projectItem):this()
		{
			_projectItem = projectItem;
			_locdb = new SqliteLocalDatabase(_projectItem.FullPath);
		}
		
		[XmlElem]
		public string ItemName
		{
			get
			{
				return _projectItem.Name;
			}
			set
			{
				// Looks the item up by lowercased name and throws when it is missing or is not a
				// profiler item.
				_projectItem = DatabaseProject.Instance.Items[value.ToLower()] as SqlProfilerProjectItem;
				if (_projectItem == null) throw new Exception("DBSH-00206 Project item for SQL profiler not found:" + value);
				_locdb = new SqliteLocalDatabase(_projectItem.FullPath);
			}
		}

		public SqliteLocalDatabase Connection { get { return _locdb; } }

		/// <summary>
		/// Creates and registers a new project item, builds the local tables before the document
		/// opens, and marks it for deletion on close.
		/// </summary>
		private static async void DoOpenNewWindow(string nameComponent, DatabaseProjectItem relatedConnection)
		{
			var projectItem = new SqlProfilerProjectItem(DatabaseProject.Instance);
			projectItem.NameComponent = nameComponent;
			DatabaseProject.Instance.AddProjectItem(projectItem);
			MainWindow.MainWindowModel.Instance.ReloadProjectItemLists<SqlProfilerProjectItem>();
			var model = new SqlProfilerViewModel(projectItem);
			model.RelatedConnection = relatedConnection;
			await model.CreateStructure();
			model.DeleteOnClose = true;
			// The server overload passes "---" as the database, so only a real database name
			// presets a Like filter on DatabaseName.
			if (relatedConnection.Database != "---") {
				model.FiltersConfig.DatabaseNameFilterCondition = StringFilterCondition.Like;
				model.FiltersConfig.DatabaseName = relatedConnection.Database;
			}
			MainWindow.MainWindowModel.Instance.OpenDocumentModel(model);
		}

		/// <summary>
		/// Creates TraceHistory, with EventNum as an autoincrementing key, and the Variables table
		/// that holds the saved settings.
		/// </summary>
		private async Task CreateStructure()
		{
			await _locdb.RunDumperCommand(dmp => {
				dmp.PutCmd(@"
^create ^table TraceHistory (
    EventNum integer primary key autoincrement,
    TraceId int, 
    EventClass varchar, 
    TextData varchar, 
    LoginName varchar, 
    StartTime datetime, 
    EndTime datetime, 
    DurationMs int,
    EventClassId int,
    DatabaseID int, 
    DatabaseName varchar, 
    ApplicationName varchar, 
    CPU int, 
    Reads int, 
    Writes int, 
    SPID int
);
^create ^table Variables (
    Name varchar not null primary key,
    Value varchar
);
");
			});
		}

		public static void OpenNewWindow(DatabaseProjectItem connection)
		{
			DoOpenNewWindow(connection.Database, connection);
		}

		public static void OpenNewWindow(ServerProjectItem connection)
		{
			DoOpenNewWindow(connection.ServerDisplayName, DatabaseProject.Instance.GetDatabaseProjectItem(connection, "---"));
		}

		public override string Image
		{
			get { return "/Images/profiler_small.png"; }
		}

		/// <summary>
		/// Built lazily on first read and cached.
		/// </summary>
		TableInfo _traceHistoryStructure;

		public TableInfo TraceHistoryStructure
		{
			get
			{
				if (_traceHistoryStructure == null) {
					DatabaseInfo database = new DatabaseInfo();
					_traceHistoryStructure = new TableInfo(database);
					_traceHistoryStructure.Name = "TraceHistory";
					// Lists 13 of the 16 table columns, leaving out TraceId, EventClassId and
					// DatabaseID.
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "EventNum", DataType = "int", CommonType = new DbTypeInt() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "EventClass", DataType = "varchar", CommonType = new DbTypeString() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "TextData", DataType = "varchar", CommonType = new DbTypeString() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "DatabaseName", DataType = "varchar", CommonType = new DbTypeString() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "ApplicationName", DataType = "varchar", CommonType = new DbTypeString() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "LoginName", DataType = "varchar", CommonType = new DbTypeString() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "DurationMs", DataType = "int", CommonType = new DbTypeInt() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "CPU", DataType = "int", CommonType = new DbTypeInt() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "Reads", DataType = "int", CommonType = new DbTypeInt() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "Writes", DataType = "int", CommonType = new DbTypeInt() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "SPID", DataType = "int", CommonType = new DbTypeInt() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "StartTime", DataType = "datetime", CommonType = new DbTypeDatetime() });
					_traceHistoryStructure.Columns.Add(new ColumnInfo(_traceHistoryStructure) { Name = "EndTime", DataType = "datetime", CommonType = new DbTypeDatetime() });
				}
				return _traceHistoryStructure;
			}
		}

		public override string GetContentKey(bool includeConnection)
		{
			// The key comes only from the project item's name, and false is passed whatever
			// includeConnection is.
			return CreateContentKey(false, "sqlprofiler", new string[] { "prjitem", _projectItem.NameLower });
		}

		ProfilerStatus _status;
		/// <summary>
		/// ChangingStatus also counts as online, so the online view stays in place during a start,
		/// pause or stop.
		/// </summary>
		public bool TraceIsOnline
		{
			get { return _status == ProfilerStatus.Running || _status == ProfilerStatus.ChangingStatus; }
		}

		public override DocumentConnectionMode ConnectionMode
		{
			get { return DocumentConnectionMode.ServerConnection; }
		}
	}
}
