/*
 * Provides WPF helpers for walking the visual tree, locating DataGrid rows and cells, resizing
 * columns and editing menu item collections. The visual-tree lookups recurse depth-first through
 * VisualTreeHelper. They return every descendant of a type, the first match by type or name, or
 * the nearest ancestor. The DataGrid helpers use ItemContainerGenerator, which returns null for
 * virtualized containers, so they scroll into view and retry once. The menu helpers load filter
 * submenus from DataTemplate resources into a resource dictionary.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TeldaVan.Core.GridView;

namespace TeldaVan.Core.Utility
{
    public static class WpfTools
    {
        /// <summary>
        /// Collects all descendants of type T in depth-first pre-order; the parent itself is not
        /// included.
        /// </summary>
        public static List<T> GetVisualChildCollection<T>(this DependencyObject parent) where T : Visual
        {
            var res = new List<T>();

            GetVisualChildCollection(parent, res);

            return res;
        }

        public static void GetVisualChildCollection<T>(this DependencyObject parent, List<T> visualCollection) where T : Visual
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                {
                    visualCollection.Add(child as T);
                }

                // The recursion also goes into children that matched, so a T nested inside another
                // T is collected too.
                if (child != null)
                {
                    GetVisualChildCollection(child, visualCollection);
                }
            }
        }

        /// <summary>
        /// Lazy enumeration: nothing is walked until the result is enumerated, and a null start
        /// yields an empty sequence.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first depth-first match, or null when there is none, so a match deep inside
        /// the first child's subtree wins over a later direct child.
        /// </summary>
        public static T GetVisualChild<T>(this Visual parent) where T : Visual
        {
            T child = default(T);
            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                var v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }

        /// <summary>
        /// Tests the parent itself before its children and returns the first element whose Name
        /// equals name, or null.
        /// </summary>
        public static FrameworkElement GetVisualChild(this Visual parent, string name)
        {
            FrameworkElement fe = parent as FrameworkElement;
            if (fe != null && fe.Name == name)
                return fe;

            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                var found = GetVisualChild(v, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The walk starts at child itself, so child is returned when it is already a T; the result
        /// is null when no ancestor matches.
        /// </summary>
        public static T GetVisualParent<T>(this DependencyObject child) where T : Visual
        {
            while ((child != null) && !(child is T))
            {
                child = VisualTreeHelper.GetParent(child);
            }

            return child as T;
        }

        /// <summary>
        /// Rebinds each cell's DataContext to the wrapper cell at the column's display index,
        /// optionally mapped; if column index 0 maps to 2, that cell gets rowData.Cells[2]. Rows
        /// that are not CdlRowWrapper, or that have no cells presenter, are left unchanged.
        /// </summary>
        public static void InvalidateRowData(DataGridRow visualRow, Func<int, int> getOriginalDisplayIndex = null)
        {
            var rowData = visualRow.DataContext as CdlRowWrapper;
            if (rowData == null)
                return;
            var cellsPresenter = GetVisualChild<DataGridCellsPresenter>(visualRow);
            if (cellsPresenter == null)
                return;
            foreach (var cell in GetVisualChildCollection<DataGridCell>(cellsPresenter))
            {
                var di = cell.Column.DisplayIndex;
                if (getOriginalDisplayIndex != null)
                    di = getOriginalDisplayIndex.Invoke(di);
                cell.DataContext = rowData.Cells[di];
            }
        }

        public static DataGridRow GetRow(DataGrid grid, int index)
        {
            DataGridRow row = (DataGridRow)grid.ItemContainerGenerator.ContainerFromIndex(index);
            if (row == null)
            {
                // may be virtualized, bring into view and try again
                grid.ScrollIntoView(grid.Items[index]);
                row = (DataGridRow)grid.ItemContainerGenerator.ContainerFromIndex(index);
            }
            return row;
        }

        public static DataGridCell GetCell(DataGrid grid, int row, int column)
        {
            DataGridRow rowContainer = GetRow(grid, row);

            if (rowContainer != null)
            {
                DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(rowContainer);

                // Cell containers are indexed by column position within the row's presenter.
                DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                if (cell == null)
                {
                    // Scrolls to both the row and the column, then retries once; the result is
                    // null if the cell is still not generated.
                    grid.ScrollIntoView(rowContainer, grid.Columns[column]);
                    cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                }
                return cell;
            }
            return null;
        }

        /// <summary>
        /// Setting every width to 0 and then to Auto, with a layout pass after each step, makes
        /// Auto sizing measure the current content again.
        /// </summary>
        public static void AdjustColumnSizes(DataGrid grid)
        {
            foreach (var col in grid.Columns)
                col.Width = 0;
            grid.UpdateLayout();
            foreach (var col in grid.Columns)
                col.Width = DataGridLength.Auto;
            grid.UpdateLayout();
        }

        /// <summary>
        /// Removes every item after the first Separator and keeps the separator; [A, B, Sep, C, D]
        /// becomes [A, B, Sep]. With no separator, i equals Count and nothing is removed.
        /// </summary>
        public static void DeleteMenuItemsAfterSeparator(this ItemCollection items)
        {
            int i = 0;
            while (i < items.Count)
            {
                if (items[i] is Separator)
                    break;
                i++;
            }
            while (items.Count > i+1)
                items.RemoveAt(i+1);
        }

        /// <summary>
        /// Searches only the top-level items, not submenus.
        /// </summary>
        public static MenuItem FindMenuItem(ItemCollection items, string name)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var mnu = items[i] as MenuItem;
                if (mnu != null && mnu.Name == name)
                    return mnu;                
            }
            return null;
        }

        public static void DispatchFocus(this UIElement ctrl)
        {
            // Focus is deferred until the dispatcher is idle, after pending layout and loading
            // work has run.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => { ctrl.Focus(); }));
        }

        /// <summary>
        /// Walks up visual parents starting with element itself, so an element counts as its own
        /// parent.
        /// </summary>
        public static bool HasParent(this DependencyObject element, DependencyObject parent)
        {
            while (element != null)
            {
                if (element == parent)
                    return true;
                element = VisualTreeHelper.GetParent(element);
            }
            return false;
        }

        public static List<object> LoadMenuItemList(string templateResourceName)
        {
            var res = new List<object>();
            // LoadContent builds a new MenuItem; its items are cleared afterwards so they are no
            // longer its children and can be placed in another menu.
            var mnu = (MenuItem)((DataTemplate)Application.Current.Resources[templateResourceName]).LoadContent();
            foreach (var x in mnu.Items)
                res.Add(x);
            mnu.Items.Clear();
            return res;
        }

        /// <summary>
        /// Stores the four filter item lists under fixed resource keys.
        /// </summary>
        public static void CreateLocalFilterMenu(ResourceDictionary resources)
        {
            resources["NumberFilters"] = LoadMenuItemList("mnuNumberFilters");
            resources["DateFilters"] = LoadMenuItemList("mnuDateFilters");
            resources["TextFilters"] = LoadMenuItemList("mnuTextFilters");
            resources["LogicalFilters"] = LoadMenuItemList("mnuLogicalFilters");
        }
    }
}
