/*
 * Hosts the AvalonDock docking manager and forwards its document events to the IDockViewModel held
 * in DataContext. Before a document closes, it asks the user about unsaved changes and about any
 * warning the document reports for closing its connection. The close is cancelled if the user
 * declines or if saving fails.
 */
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Behaviours;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using TeldaVan.Core;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.ContentModels;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Interaction logic for DockPanel.xaml
    /// </summary>
    public partial class DockPanel : UserControl
    {
        public DockPanel()
        {
            InitializeComponent();
        }
        public IDockViewModel Model { get { return (IDockViewModel)DataContext; } }


        public DockingManager DockManager { get { return dockManager; } }

        private void dockManager_DocumentClosed(object sender, Xceed.Wpf.AvalonDock.DocumentClosedEventArgs e)
        {
            Model.ClosedDocument(e.Document.Content);

        }

        private void dockManager_DocumentClosing(object sender, Xceed.Wpf.AvalonDock.DocumentClosingEventArgs e)
        {
            DocumentViewModel model = e.Document.Content as DocumentViewModel;
            if (model == null) //means it is a normal layout content
                return;
            if (model.IsModified)
            {
                // ConfirmWithCancel yields true to save, false to discard and null to cancel. A
                // failed save also cancels the close, and AllowDiscardChanges runs in every branch
                // once the model is modified.
                bool? res = Injecting.Dialog.ConfirmWithCancel("Save changes of file " + model.HeaderText + "?");
                if (res == true)
                {
                    if (!model.SaveToFile())
                        e.Cancel = true;
                }
                if (res == null)
                    e.Cancel = true;
                model.AllowDiscardChanges();
            }

            // When the close is already cancelled, the connection warning is never shown.
            if (e.Cancel)
                return;

            string connWarn = model.GetCloseConnectionWarning();
            if (connWarn != null)
                if (!Injecting.Dialog.Confirm("There is following problem when closing this window. Continue?" + '\n' + connWarn))
                {
                    e.Cancel = true;
                }

        }

    }
}
