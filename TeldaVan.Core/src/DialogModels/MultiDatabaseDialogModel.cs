/*
 * Backs a dialog that runs against one database or against several chosen in a multi-select
 * connection tree. It also holds flags for grouping results and for adding database information.
 * IsMultiDatabase switches the mode and also enables or disables the tree. SelectedDatabases
 * reports the tree's selection only in multi mode.
 */
using System.Collections.Generic;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.TreeModel;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.DialogModels
{
    public class MultiDatabaseDialogModel : ViewModelBase
    {
        SelectConnectionModel _connectionModel;
        bool _isMultiDatabase;
        bool _groupResults;
        bool _addDbInfo;

        public SelectConnectionModel ConnectionModel
        {
            get { return _connectionModel; }
        }

        public MultiDatabaseDialogModel(List<DatabaseProjectItem> databases)
        {
            _connectionModel = new SelectConnectionModel(TreeMode.ChooseMultipleConnections);

            // A null list means single-database mode. The tree is then disabled but still
            // preselects the current connection's item, if there is one.
            IsMultiDatabase = databases!=null;

            _connectionModel.IsEnabled = IsMultiDatabase;
            if (databases != null)
            {
                _connectionModel.SelectedDatabases.AddRange(databases);
            }
            else if (DatabaseConnection.CurrentItem != null)
            {
                _connectionModel.SelectedDatabases.Add(DatabaseConnection.CurrentItem);
            }
        }
        

        public bool IsMultiDatabase
        {
            get { return _isMultiDatabase; }
            // Keeps the tree's IsEnabled in step with the mode on every assignment.
            set 
            { 
                _isMultiDatabase = value;
                _connectionModel.IsEnabled = value;
                NotifyChanged("IsMultiDatabase");               
            }
        }

        public bool GroupResults
        {
            get { return _groupResults; }
            set { _groupResults = value; NotifyChanged("GroupResults"); }
        }

        public bool AddDbInfo
        {
            get { return _addDbInfo; }
            set { _addDbInfo = value; NotifyChanged("AddDbInfo"); }
        }

        public List<DatabaseProjectItem> SelectedDatabases
        {
            get 
            {
                // Returns null in single mode, even when the tree holds the preselected item.
                if (IsMultiDatabase)
                {
                    return ConnectionModel.SelectedDatabases;
                }
                return null;
            }
        }
    }
}
