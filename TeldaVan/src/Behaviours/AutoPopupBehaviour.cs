/*
 * Turns an attached boolean into a context menu that is rebuilt from the element's current
 * selection every time it opens. Setting the property to true hooks the element's right-button and
 * menu-opening events and gives it a fresh, empty ContextMenu. Setting it to false unhooks those
 * handlers. Each opening is reported to ContextMenuActionDispatcher before the menu is built, and
 * each close is reported when the menu's Closed event fires, so the dispatcher sees an opening and
 * closing pair around every display of the menu.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using TeldaVan.Core.Utility;

namespace TeldaVan.Behaviours
{
    public class AutoPopupBehaviour
    {
        /// <summary>
        /// Registered with a default of false, so the change callback first runs when an element
        /// sets it to true.
        /// </summary>
        public static DependencyProperty AutoPopupMenuProperty = DependencyProperty.RegisterAttached(
            "AutoPopupMenu", typeof(bool), typeof(AutoPopupBehaviour),
            new FrameworkPropertyMetadata(false,
                new PropertyChangedCallback(OnAutoPopupMenuChanged)));

        public static bool GetAutoPopupMenu(DependencyObject target)
        {
            return (bool)target.GetValue(AutoPopupMenuProperty);
        }

        public static void SetAutoPopupMenu(DependencyObject target, bool value)
        {
            target.SetValue(AutoPopupMenuProperty, value);
        }

        private static void OnAutoPopupMenuChanged(DependencyObject target,
            DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement obj = target as FrameworkElement;
            if ((bool)e.NewValue)
            {
                obj.ContextMenuOpening += obj_ContextMenuOpening;
                obj.PreviewMouseRightButtonDown += obj_MouseRightButtonDown;
                var contextMenu = new ContextMenu();
                contextMenu.Closed += menu_Closed;

                obj.ContextMenu = contextMenu;
            }
            else
            {
                obj.ContextMenuOpening -= obj_ContextMenuOpening;
                obj.PreviewMouseRightButtonDown -= obj_MouseRightButtonDown;
                // Only the Closed handler is removed here; the menu itself stays assigned to the
                // element.
                obj.ContextMenu.Closed -= menu_Closed;
            }
        }

        static void obj_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement obj = (FrameworkElement)sender;
            // The menu is emptied on the right-button press, before the opening event refills it.
            obj.ContextMenu.Items.Clear();
        }

        static void obj_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {

            ContextMenuActionDispatcher.ContextMenuOpening();

            FrameworkElement obj = ((FrameworkElement)sender);
            ContextMenu menu = obj.ContextMenu;

            MenuBuilder build = new MenuBuilder();

            // Only a ListView or a DataGrid contributes objects; on any other element the builder
            // receives nothing before GetMenuItems is called.
            if (sender is ListView)
            {
                foreach (var item in ((ListView)sender).SelectedItems)
                {
                    build.AddObject(item, false);
                }
            }

            if (sender is DataGrid)
            {
                DataGrid grid = sender as DataGrid;

                if (grid.SelectionUnit == DataGridSelectionUnit.FullRow)
                {
                    foreach (var item in grid.SelectedItems)
                    {
                        build.AddObject(item, false);
                    }
                }
                else
                {
                    // In cell selection several selected cells can belong to one row and share its
                    // Item, so the set passes each row only once; for example, cells A1, A2 and B1
                    // add row A and then row B.
                    HashSet<object> items = new HashSet<object>();

                    foreach (var cell in grid.SelectedCells)
                    {
                        if (!items.Contains(cell.Item))
                        {
                            items.Add(cell.Item);
                            build.AddObject(cell.Item, false);
                        }
                    }
                }
            }

            // Clearing again here also covers openings that no right-button press came before,
            // such as those raised from the keyboard.
            menu.Items.Clear();
            build.GetMenuItems(menu.Items);
        }

        static void menu_Closed(object sender, RoutedEventArgs e)
        {
            ContextMenuActionDispatcher.ContextMenuClosing();
        }

    }
}
