/*
 * Backs the connections tree panel. It supplies the header and icon, creates the root node, and
 * tracks which database the current selection points to. The view passes its selection in through
 * SetSelectedNodes. FocusedNodeDatabase and DatabaseSwitchVisible are derived from that selection,
 * and the switch command makes that database current. ConnectionSwitch messages refresh the
 * current-database bindings when the connection changes elsewhere.
 */
#region Using Directives

using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.TreeModel;
using TeldaVan.Core.Project;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Messages;
using GalaSoft.MvvmLight.Messaging;

#endregion

namespace TeldaVan.Core.DialogModels
{
    public class ConnectionTreeViewModel: TreeViewModelBase
    {
        public ConnectionTreeViewModel()
        {
			// Without this registration, CurrentDatabase and the switch visibility would not
			// update after a connection switch made outside this panel.
			Messenger.Default.Register<ConnectionSwitch>(this, HandleConnectionSwitch);
            SwitchToFocusedNodeCommand = new RelayCommand(p => Switch());
        }

        private void Switch()
        {
            DatabaseConnection.Switch(FocusedNodeDatabase);
        }

        private List<TreeNodeBase> _selectedNodes;

        public ICommand SwitchToFocusedNodeCommand { get; private set; }

		public override string HeaderText
		{
			get
			{
				return "Connections";
			}
		}

		public override string Image
		{
			get
			{
				return "/Images/connectsmall.png";
			}
		}

		public void SetSelectedNodes(List<TreeNodeBase> selectedNodes)
		{
			// Only the list is stored. The derived properties are recomputed on every read, which
			// is why they are notified here.
			_selectedNodes = selectedNodes;
            NotifyChanged(nameof(DatabaseSwitchVisible));
            NotifyChanged(nameof(FocusedNodeDatabase));
        }

        public DatabaseProjectItem FocusedNodeDatabase
        {
            get
            {
                if (_selectedNodes == null)
                    return null;
                // Nodes without a related database are ignored and duplicates collapse. For
                // example, two nodes under database A plus one node with no database give A, while
                // nodes under A and B give null.
                var databases = _selectedNodes.Select(x => x.GetRelatedDatabase()).Where(x => x != null).Distinct().ToList();
                if (databases.Count == 1)
                    return databases[0];
                return null;
            }
        }

        public bool DatabaseSwitchVisible
        {
            get
            {
                // Hidden when the selection maps to no single database, or to the database that is
                // already current.
                return FocusedNodeDatabase != null && FocusedNodeDatabase!= DatabaseConnection.CurrentItem;
            }
        }

        public DatabaseProjectItem CurrentDatabase
        {
            get
            {
                return DatabaseConnection.CurrentItem;
            }
        }

		protected override TreeNodeBase CreateRoot(TreeManager manager)
		{
			return new ConnectionRootTreeNode(manager);
		}


        private void HandleConnectionSwitch(ConnectionSwitch obj)
        {
            NotifyChanged(nameof(CurrentDatabase));
            NotifyChanged(nameof(DatabaseSwitchVisible));

        }
    }
}
