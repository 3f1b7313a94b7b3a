/*
 * Replaces the grid's Copy command. Copy is always enabled, and it puts the Name of each selected
 * ColumnsLikeGridRow on the clipboard, one per line. Other selected items are skipped.
 */
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using System.Windows.Input;
using FastWpfGrid;
using TeldaVan.Core.Widgets;
using TeldaVan.Core.Widgets.WidgetModels;
using DbShell.Core;
using TeldaVan.Core;
using TeldaVan.Core.Utility;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Interaction logic for ColumnsLikeGridWidgetControl.xaml
    /// </summary>
    public partial class ColumnsLikeGridWidgetControl : UserControl
    {
        public ColumnsLikeGridWidgetControl()
        {
            // Set before InitializeComponent so the XAML can already resolve the "ThisControl"
            // resource while it loads.
            Resources["ThisControl"] = this;
            
            InitializeComponent();

            grid.CommandBindings.Add(new CommandBinding(
           ApplicationCommands.Copy, OnExecutedCopyEx, OnCanExecuteCopyEx));
        }

        private static void OnCanExecuteCopyEx(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private static void OnExecutedCopyEx(object sender, ExecutedRoutedEventArgs e)
        {
            // If the sender is not a DataGrid, nothing is copied.
            DataGrid dg = sender as DataGrid;
            if (dg == null)
                return;
            // Becomes true once a name is written, so every later name is preceded by "\r\n". For
            // example, rows A and B give "A\r\nB".
            bool first = false;

            StringBuilder sb = new StringBuilder();
            foreach (object item in dg.SelectedItems)
            {
                ColumnsLikeGridRow x = item as ColumnsLikeGridRow;
                
                if (x != null)
                {
                    if (first)
                        sb.Append("\r\n");

                    sb.Append(x.Name);
                    first = true;
                }
            }
            GuiTool.CopyToClipboard(sb.ToString());
        }
    }
}
