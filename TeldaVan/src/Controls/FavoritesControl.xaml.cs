/*
 * Code-behind for the favorites panel, handling a context menu and drag-and-drop. Opening a
 * favorite's context menu clears the items after the separator and sets the filtering toggle's
 * label from the shared FavoriteProjectItem flag. It then appends commands for the favorite's
 * AppObject through MenuBuilder. Dropping dragged app objects on a group expander adds one
 * favorite per object, in that group, to DatabaseProject.Instance. The main window's favorites are
 * then reloaded.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.ListModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using System.Windows;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Interaction logic for FavoritesControl.xaml
    /// </summary>
    public partial class FavoritesControl
    {
        public FavoritesControl()
        {
            InitializeComponent();
        }

        private void mnuOpening(object sender, ContextMenuEventArgs e)
        {
            Grid mnu = (Grid) sender;

            // Clearing first lets each opening rebuild the object-specific part instead of adding
            // to it.
            WpfTools.DeleteMenuItemsAfterSeparator(mnu.ContextMenu.Items);

            foreach (object item in mnu.ContextMenu.Items)
            {
                // The label offers the opposite of the current state, so "Disable filtering" shows
                // while filtering is on.
                if (item is MenuItem && ((MenuItem)item).Name == "mnuSetFiltering")
                {
                    ((MenuItem)item).Header = FavoriteProjectItem.IsFilteringFavorites ? "Disable filtering" : "Enable filtering";
                }
            }

            AppObject obj = ((FavoriteItemViewModel) mnu.DataContext).Item.AppObject;

            // A favorite without an AppObject gets only the fixed items above the separator.
            if (obj != null)
            {
                MenuBuilder builder = new MenuBuilder();
                builder.AddObject(obj, false);
                builder.GetMenuItems(mnu.ContextMenu.Items);
            }
        }

        private void expanderDragOver(object sender, DragEventArgs e)
        {
            // Only drags that carry the ArrayOfAppObjects format are accepted, and only as a copy.
            if (e.Data.GetDataPresent("ArrayOfAppObjects"))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void expanderDrop(object sender, DragEventArgs e)
        {
            AppObject[] apps = (AppObject[])e.Data.GetData("ArrayOfAppObjects");
            if (apps == null) 
                return;

            FavoriteGroup vw = (FavoriteGroup) ((Expander) sender).DataContext;
            foreach (AppObject app in apps)
            {
                FavoriteProjectItem item = new FavoriteProjectItem(DatabaseProject.Instance)
                    {
                        DisplayName = app.DisplayName,
                        GroupName = vw.DisplayName,
                        ObjectKey = app.GetCoveringObjectKey()
                    };

                DatabaseProject.Instance.AddProjectItem(item);
            }

            // The reload runs once, after every dropped object has been added.
            MainWindowModel.Instance.ReloadFavorites();
            e.Handled = true;
        }
    }
}
