/*
 * Backs a dialog that picks a single database from a connection tree. The tree's manager owns the
 * selection, and SelectedDatabase reads and writes it there. The manager's SelectedDatabaseChanged
 * event is relayed as a SelectedDatabase change notification for bindings.
 */
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.TreeModel;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.DialogModels
{
    public class ChooseDatabaseDialogModel : ViewModelBase
    {
        SelectConnectionModel _connectionModel;

        public SelectConnectionModel ConnectionModel
        {
            get { return _connectionModel; }
        }

        public ChooseDatabaseDialogModel(DatabaseProjectItem database)
        {
            _connectionModel = new SelectConnectionModel(TreeMode.ChooseSingleConnection);
            _connectionModel.Manager.SelectedDatabaseChanged += Manager_SelectedDatabaseChanged;

            SelectedDatabase = database;
            _connectionModel.IsEnabled = true;
            // A null argument falls back to the current connection's item, so the dialog opens
            // with the active database preselected when there is one.
            SelectedDatabase = database ?? DatabaseConnection.CurrentItem;
        }

        void Manager_SelectedDatabaseChanged()
        {
            NotifyChanged("SelectedDatabase");
        }

        public DatabaseProjectItem SelectedDatabase
        {
            get 
            {
                return _connectionModel.Manager.SelectedDatabase;
            }
            set
            {
                _connectionModel.Manager.SetSelectedDatabase(value);
            }
        }
    }
}
