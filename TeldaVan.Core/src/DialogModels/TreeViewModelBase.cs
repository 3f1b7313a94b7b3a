/*
 * Base for tool panes that show a tree whose root node a subclass builds through CreateRoot. The
 * root is built lazily with a TreeManager in full-tree mode, and Root only returns it between
 * InitRoot and ClearRoot. Searching sends start and end messages around filtering the root.
 */
using TeldaVan.Core.TreeModel;
using System.Windows.Input;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Messages;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.ContentModels;

namespace TeldaVan.Core.DialogModels
{
    public abstract class TreeViewModelBase : ToolViewModel 
    {

      
        public string SearchText { get; set; }

        public ICommand SearchCommand { get; private set; }


        private bool _isRoot;
        private TreeManager _manager;

        public TreeViewModelBase()
        {
            SearchCommand = new RelayCommand((p) =>
            {
                // Precondition: the command parameter must not be null, and InitRoot must have
                // run, because Root is null before then and FilterCollection calls into it.
                FilterCollection(p.ToString());
            });

            _manager = new TreeManager() { Mode = TreeMode.FullTree };
        }

	    protected abstract TreeNodeBase CreateRoot(TreeManager manager);

	    private TreeNodeBase _root;

        public TreeNodeBase Root
        {
            get
            {
                if (!_isRoot)
                {
                    return null;
                }
                if (_root == null)
                {
                    _root = CreateRoot(_manager);
                }
                return _root;
            }
        }

        private void FilterCollection(string s)
        {
            SearchText = s;
            Messenger.Default.Send(new NotifyTreeSearchStart());
            Root.PerformFilter(SearchText);
            Messenger.Default.Send(new NotifyTreeSearchEnd());
        }

        public void InitRoot()
        {
            _isRoot = true;
            Root.RefreshChildren();
            NotifyChanged("Root");
        }

        public void ClearRoot()
        {
            // The cached root is kept, so a later InitRoot shows the same tree again and refreshes
            // its children instead of building a new one.
            _isRoot = false;
            NotifyChanged("Root");
        }

    }  
}
