/*
 * Code-behind for the tables list. It listens on the MVVM Light messenger for loaded row counts,
 * list-view detach or attach requests, and quick-search focus requests.
 */
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Messages;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Behaviours;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Interaction logic for TablesControl.xaml
    /// </summary>
    public partial class TablesControl : UserControl
    {
        public TablesControl()
        {
            InitializeComponent();
            Messenger.Default.Register<RowCountsLoaded>(this, HandleRowCountsLoaded);
            Messenger.Default.Register<DetachOrAttachListView>(this, HandleDetachOrAttachListView);
            Messenger.Default.Register<TeldaVan.Core.MainWindow.FocusQuickSearchMessage>(this, m => search.TextBox.Focus());

        }

        void HandleRowCountsLoaded(RowCountsLoaded obj)
        {
            // Row counts are shown in the tables' titles.
            if (treeView1.Root == null) return;
            // Raising a Text change on every top-level node makes each title read the new counts
            // again; nothing happens before the tree has a root.
            foreach (var item in treeView1.Root.Children)
            {
                item.RaisePropertyChanged("Text");
            }
        }

        void HandleDetachOrAttachListView(DetachOrAttachListView obj)
        {
            // Only the control whose DataContext is the message's model handles the request,
            // compared by reference.
            if (obj.Model!=DataContext)
                return;
            ListViewBehaviour.HandleAttachOrDetachListView<TableAppObject>(treeView1, obj);
        }
    }
}
