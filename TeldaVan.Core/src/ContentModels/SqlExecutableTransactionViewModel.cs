/*
 * Abstract base for SQL documents that keep connections, and optionally transactions, open per
 * target database between executions. Connections maps each entry from GetDatabases to a
 * SqlConnectionItem holding one connection and its transaction. A null key stands for
 * SingleDatabase when one is set. WantConnection opens missing connections, replaces broken or
 * closed ones and begins a transaction when UseTransactions is on. The overridden GetConnection
 * calls it before returning a connection, so connections are opened on demand. Commit and rollback
 * run on a worker thread across every item that has a transaction. Disconnect empties the map and
 * disposes the old connections in background tasks. StatusText and StatusImage are derived from
 * the state flags and the map.
 */
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using GalaSoft.MvvmLight.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.TreeView;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DbShell.Driver.Common;
using Fluent;
using DbShell.Driver.Common.CommonDataLayer;
using TeldaVan.Core.Maps;
using TeldaVan.Core.Interfaces;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using DotSpatial.Projections;
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Core.ContentModels
{
    public abstract class SqlExecutableTransactionViewModel : SqlExecutableTextViewModel
    {

        public ICommand DisconnectCommand { get;  private set; }
        public ICommand ConnectCommand { get; private set; }
        public ICommand ToggleSqlTransactionFakeCommand { get; private set; }
        public ICommand ToggleSqlTransactionCommand { get; private set; }
        public ICommand CommitSqlCommand { get; private set; }
        public ICommand RollbackSqlCommand { get; private set; }
        public ICommand MultiDatabaseConnectCommand { get; private set; }

        DocumentConnectionMode? _connectionModeOverride;
        /// <summary>
        /// Overrides the computed ConnectionMode. The setter raises the dependent ConnectionMode,
        /// IsMultiConnectionMode and ConnectionText notifications.
        /// </summary>
        public DocumentConnectionMode? ConnectionModeOverride
        {
            get { return _connectionModeOverride; }
            set
            {
                _connectionModeOverride = value;
                NotifyChanged("ConnectionMode");
                NotifyChanged("IsMultiConnectionMode");
                NotifyChanged("ConnectionText");

            }
        }
        DatabaseConnectionBase _singleDatabase;
        public DatabaseConnectionBase SingleDatabase
        {
            get { return _singleDatabase; }
            set
            {
                _singleDatabase = value;
                NotifyChanged("SingleDatabase");
                NotifyChanged("SingleDatabaseName");
            }
        }

        public string SingleDatabaseName
        {
            get { return (SingleDatabase)?.ToString(); }
        }
        /// <summary>
        /// Databases picked in the multi-database dialog. It is null until the dialog is confirmed.
        /// </summary>
        public List<DatabaseProjectItem> Databases;
        /// <summary>
        /// Uses a dictionary that accepts a null key, which GetDatabases returns when
        /// SingleDatabase is set.
        /// </summary>
        public NullableKeysDictionary<DatabaseProjectItem, SqlConnectionItem> Connections = new NullableKeysDictionary<DatabaseProjectItem, SqlConnectionItem>();

        public SqlExecutableTransactionViewModel():base()
        {
            // Enabled when connections exist and no single database is used, or while any
            // executing, stopping or cancelling flag is set.
            DisconnectCommand = new RelayCommand(p => Disconnect(), p => ((SingleDatabase == null && Connections.Any()) || _isExecuting || _isStopping || _isCancelling));
            // Enabled only when there is no single database and none of the current target
            // databases has an entry in Connections yet.
            ConnectCommand = new RelayCommand(p => Connect(), p => SingleDatabase == null && (GetDatabases().All(x => !Connections.ContainsKey(x))));
            // Does nothing when executed. It only exposes the toggle's enabled state.
            ToggleSqlTransactionFakeCommand = new RelayCommand(p => { }, p => ToggleTransactionEnabled());
            ToggleSqlTransactionCommand = new RelayCommand(p => ToggleTransaction(), p => ToggleTransactionEnabled());
            CommitSqlCommand = new RelayCommand(p => CommitTransactionAsync(), p => CommitTransactionEnabled());
            RollbackSqlCommand = new RelayCommand(p => RollbackTransactionAsync(), p => RollbackTransactionEnabled());
            MultiDatabaseConnectCommand = new RelayCommand(
                p => ShowMultiDatabaseDialog(),
                p => SingleDatabase == null && Licensing.HasFeature("multi_database")
            );
        }

        /// <summary>
        /// Picks targets in priority order: SingleDatabase, then the multi-database list, then
        /// RelatedConnection, then the globally current item, and otherwise an empty list. For a
        /// single database it returns a list holding one null, which GetConnectionBase maps back to
        /// SingleDatabase.
        /// </summary>
        public override List<DatabaseProjectItem> GetDatabases()
        {
            if (SingleDatabase != null)
                return new List<DatabaseProjectItem>() { null };
            if (Databases != null)
                return Databases;
            if (RelatedConnection != null)
                return new List<DatabaseProjectItem>() { RelatedConnection };
            if (DatabaseConnection.CurrentItem != null)
                return new List<DatabaseProjectItem>() { DatabaseConnection.CurrentItem };
            return new List<DatabaseProjectItem>();
        }

        void ShowMultiDatabaseDialog()
        {
            // The dialog edits a separate model, and its values are copied back only when it is
            // confirmed. The notifications and the document list refresh run either way.
            var model = new MultiDatabaseDialogModel(Databases);
            model.GroupResults = GroupResults;
            model.AddDbInfo = AddDbInfo;
            if(Injecting.Dialog.EditMultiDatabase(model))
            {
                Databases = model.SelectedDatabases;
                GroupResults = model.GroupResults;
                AddDbInfo = model.AddDbInfo;
            }
            NotifyChanged("MultipleConnectionText");
            NotifyChangedConnectionProperties();
            MainWindowModel.Instance.DocumentListViewViewModel.Documents.Refresh();
        }

        public override DocumentConnectionMode ConnectionMode
        {
            get
            {
                // Without an override, the mode depends only on whether Databases has been set.
                if (ConnectionModeOverride != null)
                    return ConnectionModeOverride.Value;
                return Databases != null ? DocumentConnectionMode.NoConnection : DocumentConnectionMode.MultipleConnection;
            }
        }

        public string MultipleConnectionText
        {
            get
            {
                // For example, three selected databases give "Multiple connection (3)".
                if (Databases != null)
                    return String.Format("Multiple connection ({0})", Databases.Count);
                return "Multiple connection";
            }
        }

        void ToggleTransaction()
        {
            UseTransactions = !UseTransactions;
        }

        /// <summary>
        /// Hides the inherited member with "new" and always returns true.
        /// </summary>
        new public bool ToggleTransactionEnabled()
        {
            return true;
        }

        public async void CommitTransactionAsync()
        {
            // Runs the commit on a thread-pool thread so the caller is not blocked by the database
            // round trips.
            await Task.Run(new Action(DoCommitTransaction));
        }

        private void DoCommitTransaction()
        {
            foreach (SqlConnectionItem item in Connections.Values)
            {
                if (item.Transaction != null)
                {
                    // If Commit throws, the finally still clears that item's transaction before
                    // the exception leaves the loop.
                    try
                    {
                        DispatchLogInfo("COMMIT");
                        item.Transaction.Commit();
                        item.Transaction.Dispose();
                    }
                    finally
                    {
                        item.Transaction = null;
                    }
                }
            }
            // Refreshes the status after the transactions have been cleared.
            InvokeChangedStatus();
        }

        public bool CommitTransactionEnabled()
        {
            return Connections.Values.Any(x => x.Transaction != null);
        }

        public async void RollbackTransactionAsync()
        {
            await Task.Run(new Action(DoRollbackTransaction));
        }

        private void DoRollbackTransaction()
        {
            foreach (SqlConnectionItem item in Connections.Values)
            {
                if (item.Transaction != null)
                {
                    try
                    {
                        DispatchLogInfo("ROLLBACK");
                        item.Transaction.Rollback();
                        item.Transaction.Dispose();
                    }
                    finally
                    {
                        item.Transaction = null;
                    }
                }
            }
            InvokeChangedStatus();
        }

        public bool RollbackTransactionEnabled()
        {
            return Connections.Values.Any(x => x.Transaction != null);
        }

        protected virtual void Disconnect()
        {                    
            // Clears the execution timing and the state flags along with the connection map.
            _cancelingStarted = null;
            _executeStarted = null;
            _executeFinished = null;

            // Collects the live connections before clearing the map. They are disposed on the
            // thread pool after the status update, so the caller does not wait for each Dispose.
            var oldConnections = Connections.Values.Select(x => x.Connection).Where(x => x != null).ToList();
            Connections.Clear();
            _isStopping = false;
            _isExecuting = false;
            _isCancelling = false;
            InvokeChangedStatus();
            foreach (var connection in oldConnections)
            {
                Task.Run((Action)(connection.Dispose));
            }           
        }

        async void Connect()
        {
            await Task.Run(new Action(WantConnection));
            InvokeChangedStatus();
        }

        protected DatabaseConnectionBase GetConnectionBase(DatabaseProjectItem db)
        {
            if (db == null)
                return SingleDatabase;
            return DatabaseConnection.GetConnection(db);
        }

        private void WantConnection()
        {
            foreach(var db in GetDatabases())
            {
                SqlConnectionItem item;
                // Creates the map entry the first time a target database is seen.
                if (!Connections.TryGetValue(db, out item))
                {
                    item = new SqlConnectionItem();
                    Connections[db] = item;
                }
                if (item.Connection != null)
                {
                    // Broken or closed connections are disposed and set to null so the block below
                    // reopens them. Connections in any other state are reused.
                    if (item.Connection.State == ConnectionState.Broken || item.Connection.State == ConnectionState.Closed)
                    {
                        item.Connection.Dispose();
                        item.Connection = null;
                    }
                }
                if (item.Connection == null)
                {
                    var db2 = GetConnectionBase(db);
                    // A null db resolves to SingleDatabase inside GetConnectionBase.
                    item.Connection = db2.OpenConnection();
                    // Hook for derived classes, called after each newly opened connection and
                    // before its events are subscribed.
                    AfterOpenConnection();
                    item.Connection.StateChange += Connection_StateChange;
                    var sqlCon = item.Connection as SqlConnection;
                    // Server messages are routed only for SqlConnection. Other providers get the
                    // state-change log only.
                    if (sqlCon != null)
                        sqlCon.InfoMessage += Connection_InfoMessage;
                    DispatchLogInfo("Opening database connection");
                }
                // A transaction is begun only when the item has none and UseTransactions is on. An
                // existing transaction is kept even if UseTransactions has since been turned off.
                if (item.Transaction == null && UseTransactions)
                {
                    item.Transaction = item.Connection.BeginTransaction();
                    DispatchLogInfo("Starting transaction");
                }
            }
        }

        protected virtual void AfterOpenConnection()
        {
        }

        protected override DbConnection GetConnection(DatabaseProjectItem db)
        {
            // Ensures every current target database is connected, not only db, and then returns
            // the connection stored for db.
            WantConnection();
            return Connections[db].Connection;
        }

        protected override DbTransaction GetTransaction(DatabaseProjectItem db)
        {
            // Opens nothing itself. It returns whatever transaction the entry for db currently
            // holds.
            return Connections[db].Transaction;
        }

        void Connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            // Each SqlError in an info message, such as PRINT output, is dispatched as ordinary
            // output rather than as an error.
            foreach (SqlError error in e.Errors)
            {
                DispatchSqlError(error, ExecutableMessageType.Output);
            }
        }


        void Connection_StateChange(object sender, StateChangeEventArgs e)
        {
            DispatchLogInfo(String.Format("Connection state changed from {0} to {1}", e.OriginalState, e.CurrentState));
        }

        /// <summary>
        /// An error takes precedence. Otherwise any map entry counts as connected, even one whose
        /// connection is null.
        /// </summary>
        public override string StatusImage
        {
            get
            {
                if (_isError)
                    return "/Images/errorsmall.png";
                if (Connections.Any())
                    return "/Images/connectedsmall.png";
                return "/Images/disconnectedsmall.png";
            }
        }

        /// <summary>
        /// Checked in priority order: cancelling, stopping, executing, error, transactions,
        /// connections. For example, two items with open transactions give "In Transaction (2),
        /// Ready". Entries that exist without any connection give an empty string.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (_isCancelling)
                    return "Cancelling...";
                if (_isStopping)
                    return "Stopping...";
                if (_isExecuting)
                    return "Executing...";
                if (_isError)
                    return "Error";
                if (Connections.Values.Any(x => x.Transaction != null))
                {
                    var conCount = Connections.Values.Count(x => x.Transaction != null);
                    if (conCount == 1)
                        return String.Format("In Transaction, Ready");
                    else
                        return String.Format("In Transaction ({0}), Ready", conCount);
                }
                if (Connections.Values.Any(x => x.Connection != null))
                {
                    var conCount = Connections.Values.Count(x => x.Connection != null);
                    if (conCount == 1)
                        return String.Format("Connected, Ready");
                    else
                        return String.Format("Connected ({0}), Ready", conCount);
                }
                if (!Connections.Any())
                    return "Disconnected, Ready";
                return "";
            }
        }

        public override void Close()
        {
            base.Close();
            // Closes through the base class first and then releases all connections.
            Disconnect();
        }

        /// <summary>
        /// A null singleDb falls back to the main window's current single database. If that is also
        /// null, nothing changes. Unless skipConfirmDialog is set, the user must confirm before the
        /// database is used.
        /// </summary>
        public void InitializeSingleDb(DatabaseConnectionBase singleDb = null, bool skipConfirmDialog = false)
        {
            if (singleDb == null)
                singleDb = MainWindowModel.Instance.CurrentSingleDatabase;
            if (singleDb != null)
            {
                if(!skipConfirmDialog && !Injecting.Dialog.Confirm($"Your current local database is {singleDb}, use it for newly open window?"))
                {
                    return;
                }
                DoInitializeSingleDb(singleDb);
            }
        }

        protected virtual void DoInitializeSingleDb(DatabaseConnectionBase singleDb)
        {
            SingleDatabase = singleDb;
            // Forces NoConnection mode, so the mode no longer depends on Databases.
            ConnectionModeOverride = DocumentConnectionMode.NoConnection;
            NotifyChanged("IsLocalDbConnection");
        }

        public bool IsLocalDbConnection
        {
            get
            {
                // True only when the single database is a SqliteLocalDatabase instance.
                return SingleDatabase is SqliteLocalDatabase;
            }
        }
    }
}
