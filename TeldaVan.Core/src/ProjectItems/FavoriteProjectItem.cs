/*
 * Stores a favorite that points to an app object through its serialized ObjectKey. It also keeps a
 * display name, a group, an action, and the connections and workspaces it is limited to. The item
 * and FavoriteDialogViewModel copy values both ways, so a dialog can edit the favorite.
 * ShowInCurrentConfiguration checks the current connection and workspace against the global
 * filtering switch kept in the project's key-value cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.Core.ProjectItems
{
    public class FavoriteProjectItem : ProjectItemBase
    {
        /// <summary>
        /// The cache stores the inverse flag, DisabledFilteringFavorites. Filtering is therefore on
        /// when that flag is false, and setting this property writes the negated value.
        /// </summary>
        public static bool IsFilteringFavorites
        {
            get => !DatabaseProject.Instance.KeyValueCache.DisabledFilteringFavorites;
            set => DatabaseProject.Instance.KeyValueCache.DisabledFilteringFavorites = !value;
        }

        [XmlElem]
        public string ObjectKey { get; set; }

        [XmlElem]
        public string DisplayName { get; set; }

        [XmlElem]
        public string GroupName { get; set; }

        [XmlCollection(typeof(string))]
        public List<string> Connections { get; set; }

        [XmlElem]
        public bool AllConnections { get; set; }

        [XmlCollection(typeof(string))]
        public List<string> Workspaces { get; set; }

        [XmlElem]
        public bool AllWorkspaces { get; set; }

        [XmlElem]
        public string Action { get; set; }

        /// <summary>
        /// Only the key is stored. The getter deserializes a fresh object from ObjectKey on each
        /// read. The setter stores value.GetCoveringObjectKey() and throws on null.
        /// </summary>
        public AppObject AppObject
        {
            get
            {
                return AppObject.DeserializeFromObjectKey(ObjectKey);
            }
            set
            {
                ObjectKey = value.GetCoveringObjectKey();
            }
        }

        /// <summary>
        /// New favorites apply to all connections and all workspaces. They have empty restriction
        /// lists.
        /// </summary>
        public FavoriteProjectItem(DatabaseProject project) : base(project)
        {
            AllConnections = true;
            AllWorkspaces = true;
            Connections = new List<string>();
            Workspaces = new List<string>();
        }

        public override object[] GetNameComponents()
        {
            return new object[] { DisplayName };
        }

        public override string Extension => "fav";

        /// <summary>
        /// The lists are assigned by reference, so after this call the item and the model share the
        /// same Connections and Workspaces list instances.
        /// </summary>
        public void AssignFrom(FavoriteDialogViewModel model)
        {
            DisplayName = model.DisplayName;
            GroupName = model.GroupName;
            ObjectKey = model.ObjectKey;
            Connections = model.Connections;
            AllConnections = model.AllConnections;
            Workspaces = model.Workspaces;
            AllWorkspaces = model.AllWorkspaces;
            Action = model.Action;
        }

        /// <summary>
        /// The model receives the item's own list instances, so changes made to them in the dialog
        /// reach this item before AssignFrom is called.
        /// </summary>
        public FavoriteDialogViewModel CreateModel()
        {
            var model = new FavoriteDialogViewModel()
            {
                DisplayName = DisplayName,
                GroupName = GroupName,
                ObjectKey = ObjectKey,
                AllConnections = AllConnections,
                Connections = Connections,
                AllWorkspaces = AllWorkspaces,
                Workspaces = Workspaces,
                Action = Action,
            };
            return model;
        }

        /// <summary>
        /// When filtering is on, a favorite is hidden if there is no current connection, even if
        /// AllConnections is set. For example, with AllConnections false and Connections ["A"], it
        /// shows only when the current connection is named "A" and the workspace check also passes.
        /// </summary>
        public bool ShowInCurrentConfiguration()
        {
            if (!IsFilteringFavorites)
                return true;

            if (MainWindowModel.Instance.CurrentConnection == null)
                return false;
            if (!AllConnections && !Connections.Contains(MainWindowModel.Instance.CurrentConnection.Name))
                return false;
            if (!AllWorkspaces && !Workspaces.Contains(MainWindowModel.Instance.CurrentWorkspaceName))
                return false;
            return true;
        }
    }
}
