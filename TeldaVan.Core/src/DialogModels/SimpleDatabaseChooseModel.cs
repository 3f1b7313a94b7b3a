/*
 * Backs a two-level server and database picker in which CurrentServer drives the Databases list.
 * The commands fill the pair from the single-database dialog, from the current connection or from
 * a newly added connection. Messenger registrations refresh Servers when the connection list
 * changes, and Databases when the current server finishes loading. InitializeDatabase seeds the
 * pair without notifications, so a view that is already bound is not told about it.
 */
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.Generic;
using System.Windows.Input;

namespace TeldaVan.Core.DialogModels
{
    public class SimpleDatabaseChooseModel : ViewModelBase
    {
        ServerProjectItem _currentServer;
        DatabaseProjectItem _currentDatabase;

        public ICommand AddServerCommand { get; private set; }
        public ICommand SetCurrentDatabaseCommand { get; private set; }
        public ICommand ChooseDbCommand { get; private set; }

        public SimpleDatabaseChooseModel()
        {
            AddServerCommand = new RelayCommand(p => AddServer());
            SetCurrentDatabaseCommand = new RelayCommand(p => SetCurrentDatabase());
            ChooseDbCommand = new RelayCommand(p => ChooseDb());

            Messenger.Default.Register<ConnectionListChanged>(this, HandleConnectionListChanged);
            Messenger.Default.Register<ServerConnectionLoaded>(this, HandleServerConnectionLoaded);
        }

        void HandleServerConnectionLoaded(ServerConnectionLoaded obj)
        {
            // Loads of other servers are ignored, since only the current server's databases are
            // shown.
            if (obj.Item == CurrentServer)
            {
                NotifyChanged("Databases");
            }
        }

        void HandleConnectionListChanged(ConnectionListChanged obj)
        {
            NotifyChanged("Servers");
        }

        void ChooseDb()
        {
            var model = new ChooseDatabaseDialogModel(_currentDatabase);
            if (Injecting.Dialog.ChooseDatabase(model))
            {
                CurrentDatabase = model.SelectedDatabase;
                // The server is taken from the chosen database so that the two stay consistent; a
                // null result clears both.
                CurrentServer = CurrentDatabase == null ? null : CurrentDatabase.ServerItem;
            }
        }

        void SetCurrentDatabase()
        {
            CurrentDatabase = DatabaseConnection.CurrentItem;
            CurrentServer = CurrentDatabase == null ? null : CurrentDatabase.ServerItem;
        }

        private void AddServer()
        {
            // AddNewConnection may give a database, a server or neither. A database also selects
            // its server. A server selects only itself and leaves CurrentDatabase alone. The
            // broadcast ConnectionListChanged also reaches this model's own handler, which
            // refreshes Servers.
            var item = MainWindow.MainWindowModel.AddNewConnection();
            var db = item as DatabaseProjectItem;
            var server = item as ServerProjectItem;
            if (db != null)
            {
                CurrentServer = db == null ? null : db.ServerItem;
                CurrentDatabase = db;
            }
            if (server!=null)
            {
                CurrentServer = server;
            }
            Messenger.Default.Send<ConnectionListChanged>(new ConnectionListChanged());
        }

        public List<ServerProjectItem> Servers { 
            get 
            { 
                return DatabaseProject.Instance.GetItems<ServerProjectItem>(); 
            }  
        }

        public ServerProjectItem CurrentServer
        {
            get { return _currentServer; }
            set
            {
                // Also raises Databases, since that list comes from the server; CurrentDatabase is
                // not cleared.
                _currentServer = value;
                NotifyChanged("CurrentServer");
                NotifyChanged("Databases");
            }
        }

        public DatabaseProjectItem CurrentDatabase
        {
            get { return _currentDatabase; }
            set
            {
                _currentDatabase = value;
                NotifyChanged("CurrentDatabase");
            }
        }

        public List<DatabaseProjectItem> Databases
        {
            get
            {
                // Null rather than an empty list when no server is selected.
                if (CurrentServer == null)
                {
                    return null;
                }
                return CurrentServer.Databases;
            }

        }

        public void InitializeDatabase(DatabaseProjectItem database)
        {
            // Writes the fields directly, so no change notifications are raised.
            _currentDatabase = database;
            _currentServer = _currentDatabase == null ? null : _currentDatabase.ServerItem;
        }
    }
}
