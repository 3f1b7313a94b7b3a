/*
 * Prepares the confirmation shown before a change set is saved. The incoming change set is loaded
 * into an editor view model built for the given connection. The view can then show the
 * connection's name and warn when it is not the current connection.
 */
using TeldaVan.Core.ChangeSet;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.ChangeSet;

namespace TeldaVan.Core.DialogModels
{
    public class ConfirmSaveChangeSetDialogModel : ViewModelBase
    {
        DatabaseConnectionBase _connection;

        public ChangeSetEditorViewModel ChangeSetViewModel { get; set; }
        public ChangeSetModel UseChangeSet;

        public ChangeSetModel InputChangeSet;

        public bool IsConnectionWarning
        {
            get 
            {
                // True only for a DatabaseConnection other than DatabaseConnection.Current; a null
                // connection or any other DatabaseConnectionBase kind gives false.
                return _connection != null && _connection is DatabaseConnection && _connection != (DatabaseConnection.Current);
            }
        }

        public string ConnectionName
        {
            get 
            {
                var conn = _connection as DatabaseConnection;
                if (conn == null)
                {
                    return null;
                }
                return conn.Item.UserFriendlyName;
            }
        }

        public ConfirmSaveChangeSetDialogModel(ChangeSetModel changeSet, DatabaseConnectionBase connection)
        {
            InputChangeSet = changeSet;
            _connection = connection;
            ChangeSetViewModel = new ChangeSetEditorViewModel(connection);
            // UseDatabaseStructure is assigned before LoadFromChangeSet runs; with a null
            // connection it is left unset.
            if (connection != null)
            {
                ChangeSetViewModel.UseDatabaseStructure = connection.Structure;
            }
            ChangeSetViewModel.LoadFromChangeSet(changeSet);
            ChangeSetViewModel.Unmodify();
        }
    }
}
