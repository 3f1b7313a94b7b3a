/*
 * Edits a favorite: the object key it points to, its display and group names, the action to run,
 * and optional connection and workspace filters. Setting ObjectKey invalidates the cached action
 * list. That list is rebuilt on the next read from the commands a MenuBuilder finds for the
 * deserialized object. The connection and workspace choices are built once in the constructor from
 * the project's items, sorted by display text. The All* flags turn a filter off, and the matching
 * list property then returns null.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;

#endregion

namespace TeldaVan.Core.DialogModels
{
    public class FavoriteDialogViewModel: ViewModelBase
    {
        /// <summary>
        /// Only the title and icon depend on this flag; false means a new favorite is being added.
        /// </summary>
        public bool EditMode;

        private string _objectKey;

        public string ObjectKey
        {
            get { return _objectKey; }
            set
            {
                _objectKey = value;
                // Drops the cached actions so that Actions is rebuilt for the new object.
                _actions = null;
                NotifyChanged(nameof(ObjectKey));
                NotifyChanged(nameof(IsValid));
            }
        }

        public string DisplayName { get; set; }
        public string GroupName { get; set; }

        public bool IsValid
        {
            get
            {
                return AppObject != null;
            }
        }

        public AppObject AppObject
        {
            get {
                // The key is deserialized on every read. A key that yields no object makes IsValid
                // false and leaves Actions with only the default entry.
                return AppObject.DeserializeFromObjectKey(_objectKey);
            }
        }

        public string DialogTitle
        {
            get
            {
                if (!EditMode)
                    return "Add to favorites";
                return "Favorite properties";
            }
        }

        public string DialogIcon
        {
            get
            {
                if (!EditMode)
                    return "/Images/favorite_addsmall.png";
                return "/Images/favoritesmall.png";
            }
        }

        public List<string> GroupNames
        {
            get
            {
                return MainWindowModel.Instance.FavoritesViewModel.GroupsByName.Keys.Sorted();
            }
        }

        private bool _allConnections;

        public bool AllConnections
        {
            get { return _allConnections; }
            set
            {
                _allConnections = value;
                NotifyChanged(nameof(AvailableConnectionFilter));
            }
        }

        public bool AvailableConnectionFilter { get { return !AllConnections; } }

        public List<string> Connections
        {
            get
            {
                // Null stands for no filter, meaning all connections; otherwise the result is the
                // names of the checked items.
                if (AllConnections)
                    return null;
                return AvailableConnections.Where(c => c.IsChecked).Select(c => c.Name).ToList();
            }
            set
            {
                // Checks exactly the items whose Name is in the list, and null unchecks all of
                // them. For example, setting ["a"] on items a and b leaves only a checked.
                AvailableConnections.ForEach(i => i.IsChecked = value != null && value.Contains(i.Name));
            }
        }

        public List<CheckableItem> AvailableConnections { get; private set; }

        private bool _allWorkspaces;

        public bool AllWorkspaces
        {
            get { return _allWorkspaces; }
            set
            {
                _allWorkspaces = value;
                NotifyChanged(nameof(AvailableWorkspaceFilter));
            }
        }

        public bool AvailableWorkspaceFilter { get { return !AllWorkspaces; } }

        public List<string> Workspaces
        {
            get
            {
                if (AllWorkspaces)
                    return null;
                return AvailableWorkspaces.Where(c => c.IsChecked).Select(c => c.Name).ToList();
            }
            set
            {
                // Works like Connections: names in the list are checked, and null unchecks every
                // workspace.
                AvailableWorkspaces.ForEach(i => i.IsChecked = value != null && value.Contains(i.Name));
            }
        }

        public List<CheckableItem> AvailableWorkspaces { get; private set; }

        /// <summary>
        /// One row of a filter list. Text is what is displayed, and Name is what the Connections
        /// and Workspaces properties return and match against.
        /// </summary>
        public class CheckableItem
        {
            public string Text { get; set; }
            public bool IsChecked { get; set; }
            public string Name { get; set; }
        }

        public FavoriteDialogViewModel()
        {
            AvailableConnections = DatabaseProject.Instance.GetItems<DatabaseProjectItem>().Select(
                c => new CheckableItem { Name = c.Name, Text = c.UserFriendlyName }).OrderBy(i => i.Text).ToList();
            AvailableWorkspaces = DatabaseProject.Instance.GetItems<WorkspaceProjectItem>().Select(
                c => new CheckableItem { Name = c.Name, Text = c.DisplayName }).OrderBy(i => i.Text).ToList();
        }

        private List<string> _actions;

        public List<string> Actions
        {
            get
            {
                if (_actions == null)
                {
                    _actions = new List<string>();
                    // The default action always comes first, so the list has at least one entry
                    // even when the key is invalid.
                    _actions.Add(DefaultActionName);
                    var appo = AppObject;
                    if (appo != null)
                    {
                        var b = new MenuBuilder();
                        b.AddObject(appo, false);
                        var menus = b.EnumerateCommands();
                        _actions.AddRange(menus.Select(c=>c.Path));
                    }
                }
                return _actions;

            }
        }
        public const string DefaultActionName = "(Default action)";

        /// <summary>
        /// Translates between the displayed text and _action. A null action is shown as the default
        /// action name, and choosing that name stores null.
        /// </summary>
        public string ActionText
        {
            get
            {
                if (_action == null)
                    return DefaultActionName;
                return _action;
            }
            set
            {
                if (value == DefaultActionName)
                {
                    // This recursive call passes null, which differs from the default name, so the
                    // inner call stores null in _action.
                    ActionText = null;
                    return;
                }
                _action = value;
            }
        }
        private string _action;

        /// <summary>
        /// The raw stored action; null means the default action.
        /// </summary>
        public string Action
        {
            get { return _action; }
            set
            {
                _action = value;
            }
        }
    }
}
