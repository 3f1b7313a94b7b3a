/*
 * Code-behind for the views list. Its only logic passes list-view detach or attach requests for
 * its own model to ListViewBehaviour and ignores requests for other models.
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
    /// Interaction logic for ViewsControl.xaml
    /// </summary>
    public partial class ViewsControl : UserControl
    {
        public ViewsControl()
        {
            InitializeComponent();

            Messenger.Default.Register<DetachOrAttachListView>(this, HandleDetachOrAttachListView);

        }

        void HandleDetachOrAttachListView(DetachOrAttachListView obj)
        {
            // The comparison is by reference, so only this control's own DataContext matches.
            if (obj.Model != DataContext)
                return;
            ListViewBehaviour.HandleAttachOrDetachListView<TableAppObject>(treeView1, obj);
        }
    }
}
