/*
 * Code-behind for the document list, where a middle-click on a document's button closes that
 * document through its view model.
 */
using System.Windows.Controls;
using System.Windows.Input;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Utility;
using DbShell.Core.Utility;
using DbShell.RelatedDataSync;

namespace TeldaVan.Controls
{
    public partial class DocumentListControl
    {
        public DocumentListControl()
        {
            InitializeComponent();
        }

        private void mnuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        private void btnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only middle-button presses close a document, and the button's DataContext must be a
            // DocumentViewModel or the cast throws.
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                ((DocumentViewModel)((Button)sender).DataContext).CloseDocument();
            }
        }
    }
}
