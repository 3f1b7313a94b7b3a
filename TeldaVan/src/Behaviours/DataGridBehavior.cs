/*
 * Two attached properties for DataGrid. IsAppObjectGrid adds a Copy command that copies the
 * display names of the selected AppObjects, one per line. It also pushes the selection to the tool
 * view model and the global selection, and runs an item's default action on double click.
 * SearchControl sends printable typing in the grid to a search box, which starts with the typed
 * character.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ContentModels;
using System.Windows.Input;
using TeldaVan.Core.Utility;
using TeldaVan.Controls;

namespace TeldaVan.Behaviours
{
    public class DataGridBehavior
    {
        // App object grid

        public static bool GetIsAppObjectGrid(DataGrid grid)
        {
            return (bool) grid.GetValue(IsAppObjectGridProperty);
        }

        public static void SetIsAppObjectGrid(DataGrid grid, bool value)
        {
            grid.SetValue(IsAppObjectGridProperty, value);
        }

        /// <summary>
        /// Turning the flag off clears every command binding on the grid, including any added
        /// elsewhere.
        /// </summary>
        public static void IsAppObjectGridChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DataGrid grid = sender as DataGrid;
            if (grid == null)
                return;

            if ((bool) e.NewValue)
            {
                grid.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, OnExecutedCopyEx, OnCanExecuteCopyEx));

                grid.SelectionChanged += grid_SelectionChanged;
                grid.MouseDoubleClick += grid_MouseDoubleClick;
            }
            else
            {
                grid.CommandBindings.Clear();
                grid.SelectionChanged -= grid_SelectionChanged;
                grid.MouseDoubleClick -= grid_MouseDoubleClick;
            }
        }

        private static void OnCanExecuteCopyEx(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled; with no AppObjects selected the clipboard receives an empty string.
            e.CanExecute = true;
        }

        private static void OnExecutedCopyEx(object sender, ExecutedRoutedEventArgs e)
        {
            DataGrid grid = sender as DataGrid;
            if (grid == null)
                return;
            
            // Line breaks go between names, not after the last one, and items that are not
            // AppObjects add no separator. For example, A and B give "A\r\nB".
            bool needNewLine = false;
            StringBuilder b = new StringBuilder();
            foreach (var obj in grid.SelectedItems)
            {
                AppObject appObj = obj as AppObject;
                if (appObj == null)
                    continue;

                if (needNewLine)
                {
                    b.Append("\r\n");
                }

                b.Append(appObj.DisplayName);
                needNewLine = true;
            }

            GuiTool.CopyToClipboard(b.ToString());
        }
        
        static void grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // sync selection with Explorer 
            DataGrid grid = (DataGrid)sender;
            
            // An empty selection leaves the previously published selection in place.
            if (grid.SelectedItems.Count == 0)
                return;

            // Copies the items into a new list, so both receivers get a snapshot rather than the
            // grid's live collection.
            List<AppObject> selected = new List<AppObject>();
			
            foreach (AppObject item in grid.SelectedItems)
            {
                selected.Add(item);
            }
            
            if (grid.DataContext is ToolViewModel)
            {
                ((ToolViewModel)grid.DataContext).ToolSelection = selected;
            }
            GlobalAppObjectSelection.SetItems(selected);
        }

        static void grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // With nothing selected, a double click does nothing.
            AppObject selAppObj = (AppObject)((DataGrid)sender).SelectedValue;
            if (selAppObj == null)
                return;

            selAppObj.DefaultAction();            
        }

        // cteni do vyhledavaciho okna

        public static SearchControl GetSearchControl(DataGrid grid)
        {
            return (SearchControl)grid.GetValue(SearchControlProperty);
        }

        public static void SetSearchControl(DataGrid grid, SearchControl value)
        {
            grid.SetValue(SearchControlProperty, value);
        }

        /// <summary>
        /// Setting a control hooks the grid's typing and makes the grid the control's owner;
        /// setting null unhooks the typing.
        /// </summary>
        public static void SearchControlChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DataGrid grid = sender as DataGrid;
            if (grid == null)
                return;

            var searchControl = e.NewValue as SearchControl;
            if (searchControl != null)
            {
                grid.PreviewTextInput += grid_TextInput;
                searchControl.OwnerControl = grid;
            }
            else
            {
                grid.PreviewTextInput -= grid_TextInput;
            }
        }

        /// <summary>
        /// Preview input reaches this before the grid's own handling. Whitespace is left to the
        /// grid. A printable character replaces the search text, puts the caret after it and is
        /// marked handled so the grid ignores it.
        /// </summary>
        private static void grid_TextInput(object sender, TextCompositionEventArgs e)
        {
            var searchControl = GetSearchControl((DataGrid) sender);
            if (searchControl == null)
                return;

            if (string.IsNullOrWhiteSpace(e.Text))
                return;

            searchControl.TextBox.Focus();
            searchControl.TextBox.Text = e.Text;
            searchControl.TextBox.SelectionStart = e.Text.Length;
            e.Handled = true;
        }

        /// <summary>
        /// The metadata callback fires only on a change, so setting false on a grid still at the
        /// default false does not call IsAppObjectGridChanged.
        /// </summary>
        public static DependencyProperty IsAppObjectGridProperty = DependencyProperty.RegisterAttached("IsAppObjectGrid",
           typeof(bool), typeof(DataGridBehavior), new UIPropertyMetadata(false, IsAppObjectGridChanged));

        public static DependencyProperty SearchControlProperty =
            DependencyProperty.RegisterAttached("SearchControl",
                typeof(SearchControl), typeof(DataGridBehavior), new UIPropertyMetadata(null, SearchControlChanged));

    }
}
