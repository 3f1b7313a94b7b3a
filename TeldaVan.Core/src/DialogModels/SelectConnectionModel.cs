/*
 * Backs a connection picker tree. The tree manager is created in the mode given at construction,
 * and the root node is built from it on first access. The search command stores the text and
 * filters the tree between start and end notifications, and the checked databases are read
 * straight from the manager.
 */
using System.Collections.Generic;
using TeldaVan.Core.Utility;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.TreeModel;
using TeldaVan.Core.Messages;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.DialogModels
{
    public class SelectConnectionModel : ViewModelBase
    {
        ConnectionRootTreeNode _root;
        TreeManager _manager;
        TreeMode _mode;

        public ConnectionRootTreeNode Root
        {
            get
            {
                if (_root == null)
                {
                    // Built on first read, after the constructor has set _manager.
                    _root = new ConnectionRootTreeNode(_manager);
                }
                return _root; 
            }
        }


        public string SearchText { get; set; }

        public System.Windows.Input.ICommand SearchCommand { get; private set; }

        public SelectConnectionModel (TreeMode mode)
        {
            _mode = mode;
            // The command parameter's string form becomes the search text.
            SearchCommand = new RelayCommand(p => FilterCollection(p.ToString())); 
            _manager = new TreeManager { Mode = _mode };
        }

        void FilterCollection(string s)
        {
            SearchText = s;
            // The start and end messages bracket the filter pass, so listeners can react to the
            // search as a whole.
            Messenger.Default.Send(new NotifyTreeSearchStart());
            Root.PerformFilter(SearchText);
            Messenger.Default.Send(new NotifyTreeSearchEnd());
        }

        bool _isEnabled = false;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value;
            NotifyChanged("IsEnabled");
            }
        }

        public List<DatabaseProjectItem> SelectedDatabases
        {
            // Reflects the databases currently checked in the tree.
            get{ return _manager.CheckedDatabases; }
        }

        public TreeManager Manager
        {
            get { return _manager; }
        }


    }
}
