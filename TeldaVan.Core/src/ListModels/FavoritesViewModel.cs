/*
 * Builds the favorites pane from the favorite project items of the open database project: visible
 * items are grouped by group name, sorted, and wrapped in item view models that carry click,
 * remove, properties and filtering commands. ReloadModel rebuilds everything from scratch when the
 * messenger reports a loaded structure or a connection switch, and item commands that change
 * favorites ask the main window to reload. Each group's expanded state lives in the project's
 * key-value cache under a per-name key, so it survives reloads.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.Messages;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.ListModels
{
    public class FavoritesViewModel : TeldaVan.Core.ContentModels.ToolViewModel
    {
        public override string Image => "/Images/favoritesmall.png";

        public override string HeaderText => "Favorites";

        

        public FavoritesViewModel()
        {
            FavoriteGroups = new List<FavoriteGroup>();
            Messenger.Default.Register<CurrentStructureLoaded>(this, HandleStructureLoaded);
            Messenger.Default.Register<ConnectionSwitch>(this, HandleConnectionSwitch);
        }

        private void HandleConnectionSwitch(ConnectionSwitch obj)
        {
            ReloadModel();
        }

        private void HandleStructureLoaded(CurrentStructureLoaded obj)
        {
            ReloadModel();
        }

        public List<FavoriteGroup> FavoriteGroups { get; set; }

        /// <summary>
        /// Maps a group name to its group and is used only while ReloadModel assembles groups; it
        /// is cleared at the start of every reload.
        /// </summary>
        public Dictionary<string, FavoriteGroup> GroupsByName = new Dictionary<string, FavoriteGroup>();
        public void ReloadModel()
        {
            FavoriteGroups = new List<FavoriteGroup>();
            GroupsByName.Clear();
            if (Project.DatabaseProject.Instance != null)
            {
                foreach (var fi in Project.DatabaseProject.Instance.GetItems<FavoriteProjectItem>())
                {
                    // Hidden items are skipped before any group is made, so a group appears only
                    // if it has at least one visible item.
                    if (fi.ShowInCurrentConfiguration())
                    {
                        FavoriteGroup group;
                        if (!GroupsByName.ContainsKey(fi.GroupName))
                        {
                            // DisplayName is set before IsExpanded because the IsExpanded setter
                            // writes the cache under a key built from DisplayName, so this
                            // assignment also writes the read value back. Any cached value other
                            // than "False" leaves the group expanded.
                            group = new FavoriteGroup()
                            {
                                DisplayName = fi.GroupName,
                                IsExpanded = Project.DatabaseProject.Instance.KeyValueCache[FavoriteGroup.GetCacheKey(fi.GroupName)] != "False"
                            };
                            FavoriteGroups.Add(group);
                            GroupsByName[fi.GroupName] = group;
                        }
                        group = GroupsByName[fi.GroupName];
                        var item = new FavoriteItemViewModel(fi);
                        group.Items.Add(item);
                    }
                }
            }

            // Groups, and then the items within each group, are ordered by display name, ignoring
            // case under the current culture, so "beta" sorts before "Gamma".
            FavoriteGroups.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));

            foreach (var g in FavoriteGroups)
            {
                g.Items.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
            }


            NotifyChanged(nameof(FavoriteGroups));
        }
    }

    public class FavoriteGroup : ViewModelBase
    {
        bool _isExpanded = true;
        public static string GetCacheKey(string displayName)
        {
            return string.Format("Favorite[{0}].IsExpanded", displayName);
        }
        public FavoriteGroup()
        {
            Items = new List<FavoriteItemViewModel>();
        }
        public string DisplayName { get; set; }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                // Every assignment is persisted at once as the text "True" or "False", and
                // ReloadModel compares that text with "False" when it rebuilds.
                DatabaseProject.Instance.KeyValueCache[GetCacheKey(DisplayName)] = value.ToString();
            }
        }
        public List<FavoriteItemViewModel> Items { get; private set; }
    }

    public class FavoriteItemViewModel : ViewModelBase
    {
        public FavoriteProjectItem Item { get; private set; }
        public FavoriteItemViewModel(FavoriteProjectItem item)
        {
            this.Item = item;
            this.ClickCommand = new RelayCommand((p) => Click(), (p) => ClickEnabled());
            this.RemoveCommand = new RelayCommand((p) => Remove());
            this.PropertiesCommand = new RelayCommand((p) => EditProperties());
            this.ToggleFilteringCommand = new RelayCommand((p) => ToggleFiltering());
        }

        /// <summary>
        /// Flips the static filter flag, which is shared by all favorites, then asks the main
        /// window to reload them.
        /// </summary>
        private void ToggleFiltering()
        {
            FavoriteProjectItem.IsFilteringFavorites = !FavoriteProjectItem.IsFilteringFavorites;
            MainWindowModel.Instance.ReloadFavorites();
        }

        void EditProperties()
        {
            var model = this.Item.CreateModel();
            model.EditMode = true;
            // The dialog edits a model created from the item. Only on confirmation are the changes
            // copied back, saved and the list reloaded, so cancelling leaves the item untouched.
            if (Injecting.Dialog.FavoriteDialog(model))
            {
                Item.AssignFrom(model);
                DatabaseProject.Instance.SaveProjectItem(Item);
                MainWindowModel.Instance.ReloadFavorites();
            }
        }

        void Remove()
        {
            DatabaseProject.Instance.RemoveProjectItem(Item);
            MainWindowModel.Instance.ReloadFavorites();
        }

        public bool ClickEnabled()
        {
            return this.Item.AppObject != null;
        }

        /// <summary>
        /// When an Action is set, a menu builder is loaded with the item's app object and runs that
        /// action; otherwise the object's default action runs. ClickEnabled keeps the command
        /// disabled while AppObject is null.
        /// </summary>
        public void Click()
        {
            if (Item.Action != null)
            {
                var mb = new MenuBuilder();
                mb.AddObject(Item.AppObject, false);
                mb.RunCommand(Item.Action);
            }
            else
            {
                Item.AppObject.DefaultAction();
            }
        }

        public string DisplayName => Item.DisplayName;

        public ICommand ClickCommand { get; private set; }

        public ICommand RemoveCommand { get; private set; }
        public ICommand PropertiesCommand { get; private set; }

        public ICommand ToggleFilteringCommand { get; private set; }

        public string Image => Item.AppObject != null ? Item.AppObject.Image : null;

        public bool IsBold => Item.AppObject != null && Item.AppObject.IsHighlighted;
    }
}
