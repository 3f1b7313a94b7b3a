/*
 * Code-behind for a tree of server and database connections whose view model comes from
 * DataContext. Selection changes go to the model, and buttons inside nodes open search popups for
 * a database or a server. Toolbar buttons expand or collapse the tree, or jump to the current
 * project's database. Navigation walks the root's children as ServerTreeNode items, then looks for
 * the project's database among a server's direct children and then under its database list node.
 * Focus on the chosen node is queued on the dispatcher after it is selected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.TreeModel;
using TeldaVan.Core.Utility;
using ICSharpCode.TreeView;
using System.Windows.Threading;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Interaction logic for ConnectionTreeControl.xaml
    /// </summary>
    public partial class ConnectionTreeControl : UserControl
    {
        public ConnectionTreeControl()
        {
            InitializeComponent();            
        }        

        /// <summary>
        /// Casts DataContext on every read. It is null if no DataContext is set, and the cast
        /// throws if the DataContext holds another type.
        /// </summary>
        public ConnectionTreeViewModel Model
        {
            get { return (ConnectionTreeViewModel)this.DataContext; }
        }

        private void tree_TreeSelectionChanged(object sender, EventArgs e)
        {
            Model.SetSelectedNodes(tree.SelectedNodes);
        }

        /// <summary>
        /// Handles button clicks bubbling up from node templates, and takes the node from the
        /// button's Tag. Both type checks run, so a Tag that matches neither does nothing.
        /// </summary>
        private void buttonClick(object sender, RoutedEventArgs e)
        {
            var btn = e.OriginalSource as Button;
            if (btn == null) return;
            var nodeInfo = btn.Tag as DatabaseTreeNode;
            if (nodeInfo != null)
            {
                SearchInDbControl.ShowPopup(btn, nodeInfo.Connection);
            }
            var nodeInfo2 = btn.Tag as ServerTreeNode;
            if (nodeInfo2 != null)
            {
                SearchInServerControl.ShowPopup(btn, nodeInfo2.ServerConnection.Item);
            }
        }

        private TeldaVan.Core.TreeModel.ConnectionRootTreeNode RootNode
        {
            get 
            {
                return tree.treeView1.Root as TeldaVan.Core.TreeModel.ConnectionRootTreeNode;
            }
        }

        /// <summary>
        /// Clears the selection, then sets the expansion of each server node under the root. A
        /// server's database list node is toggled only when the server has no in-project databases.
        /// Every root child must be a ServerTreeNode, or the cast throws.
        /// </summary>
        private void ExpandOrCollapse(bool isExpanded)
        {
            tree.treeView1.SelectedItems.Clear(); 
            var root = RootNode;
            if (root == null) return;
            foreach (var child in root.Children)
            {
                var srv = (ServerTreeNode)child;
                srv.IsExpanded = isExpanded;
                if (srv.GetInProjectDatabases().Any() == false)
                    srv.DatabaseListNode.IsExpanded = isExpanded;
            }
        }

        private void btnExpand_Click(object sender, RoutedEventArgs e)
        {
            ExpandOrCollapse(true);
        }

        private void btnCollapse_Click(object sender, RoutedEventArgs e)
        {
            ExpandOrCollapse(false);
            
        }

        /// <summary>
        /// Returns early when there is no current project or no root. A server is matched by
        /// comparing its Connection with == against the project's ServerItem.
        /// </summary>
        private void btnHome_Click(object sender, RoutedEventArgs e)
        {
            tree.treeView1.SelectedItems.Clear(); 
            var project = TeldaVan.Core.Project.DatabaseConnection.CurrentItem;
            if (project == null) return;
            if (RootNode == null) return;

            var server = project.ServerItem;
            foreach (var child in RootNode.Children)
            {
                var serverNode = (ServerTreeNode)child;
                if (serverNode.Connection == server)
                {
                    serverNode.IsExpanded = true;
                    foreach (var child2 in serverNode.Children)
                    {
                        // Direct children that are not database nodes are skipped by the as-cast.
                        var dbNode = child2 as DatabaseTreeNode;
                        if (dbNode != null && dbNode.Connection == project)
                        {
                            tree.treeView1.SelectedItem = dbNode;
                            // Focus is queued at Input priority. This lets higher-priority
                            // dispatcher work, such as layout and rendering of the newly expanded
                            // nodes, run first.
                            Application.Current.Dispatcher.BeginInvoke(
                                DispatcherPriority.Input,
                                new Action(() =>
                                {
                                    tree.treeView1.FocusNode(dbNode);
                                }));
                            return;
                        }
                    }
                    // Reached only when no direct child matched. It expands the database list, and
                    // every child of that list must be a DatabaseTreeNode.
                    var dbList = serverNode.DatabaseListNode;
                    dbList.IsExpanded = true;
                    foreach (var child2 in dbList.Children)
                    {
                        var dbNode = (DatabaseTreeNode)child2;
                        if (dbNode.Connection == project)
                        {
                            tree.treeView1.SelectedItem = dbNode;
                            Application.Current.Dispatcher.BeginInvoke(
                                DispatcherPriority.Input,
                                new Action(() =>
                                {
                                    tree.treeView1.FocusNode(dbNode);
                                }));
                            return;
                        }
                    }
                    // Falls back to selecting the server itself when its database is not found in
                    // either place.
                    tree.treeView1.SelectedItem = serverNode;
                    Application.Current.Dispatcher.BeginInvoke(
                        DispatcherPriority.Input,
                        new Action(() =>
                        {
                            tree.treeView1.FocusNode(serverNode);
                        }));
                    return;
                }
            }
        }

    }
}
