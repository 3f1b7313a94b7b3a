/*
 * Describes a workspace: which documents, tool layout and connection to save or restore, and when
 * to switch to it. Layout and open-document data go in sidecar files next to the item's path,
 * which DeleteFiles removes together with the item. GetWorkspaces returns two built-in workspaces,
 * built in memory, followed by the project's own workspaces.
 */
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using System.Collections.Generic;
using System.IO;

namespace TeldaVan.Core.ProjectItems
{
    public class WorkspaceProjectItem : ProjectItemBase
    {
        public const string CurrentWorkspaceVersion = "9";


        public WorkspaceProjectItem(DatabaseProject project)
            : base(project)
        {
        }

        public override string Extension
        {
            get { return "wspace"; }
        }

        [XmlElem]
        public bool SaveCurrentConnection { get; set; }

        [XmlElem]
        public bool SaveToolLayout { get; set; }

        [XmlElem]
        public bool CloseAllDocuments { get; set; }

        [XmlElem]
        public bool HideAllDocuments { get; set; }

        [XmlElem]
        public bool TemporaryWorkspace { get; set; }

        [XmlElem]
        public bool SwitchOnDocumentOpen { get; set; }

        [XmlElem]
        public bool SwitchOnConnectionChange { get; set; }

        [XmlElem]
        public string ConnectionName { get; set; }

        [XmlElem]
        public string DatabaseName { get; set; }

        /// <summary>
        /// Non-null only for the built-in workspaces created in GetPredefinedWorkspaces, where an
        /// object initializer sets it; no other member assigns it.
        /// </summary>
        private string _predefinedName;
        public bool IsPredefinedWorkspace { get { return _predefinedName != null; } }
        public string PredefinedName { get { return _predefinedName; } }
        /// <summary>
        /// Names the embedded layout resource used by a built-in workspace; project workspaces
        /// leave it null.
        /// </summary>
        public string PredefinedLayoutResource;
        public const string ClassicalLayoutResource = "TeldaVan.Data.ClassicalLayout.xml";
        public const string ModernLayoutResource = "TeldaVan.Data.ModernLayout.xml";

        /// <summary>
        /// The sidecar path is FullPath with ".laydata" appended. For example, "x.wspace" gives
        /// "x.wspace.laydata"; the documents file follows the same pattern with ".docdata".
        /// </summary>
        public string LayoutFileName
        {
            get
            {
                return FullPath + ".laydata";
            }
        }

        public string DocumentsFileName
        {
            get
            {
                return FullPath + ".docdata";
            }
        }

        /// <summary>
        /// Built-in workspaces show their fixed name. All others show Name without its extension.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return PredefinedName ?? Path.GetFileNameWithoutExtension(Name);
            }
        }

        public static string DefaultWorkspaceName
        {
            get { return "Modern layout"; }
        }

        /// <summary>
        /// Each sidecar file is deleted only if it exists, so a workspace that never saved a layout
        /// or documents still deletes cleanly.
        /// </summary>
        public override void DeleteFiles()
        {
            base.DeleteFiles();
            if (File.Exists(LayoutFileName))
                File.Delete(LayoutFileName);
            if (File.Exists(DocumentsFileName))
                File.Delete(DocumentsFileName);
        }

        /// <summary>
        /// Two new instances are built on every call, and both turn on SaveToolLayout so their
        /// layout can be restored.
        /// </summary>
        private static void GetPredefinedWorkspaces(List<WorkspaceProjectItem> res)
        {
            res.Add(new WorkspaceProjectItem(DatabaseProject.Instance)
            {
                _predefinedName = DefaultWorkspaceName,
                SaveToolLayout = true,
                PredefinedLayoutResource = ModernLayoutResource
            });
            res.Add(new WorkspaceProjectItem(DatabaseProject.Instance)
            {
                _predefinedName = "Classical layout",
                SaveToolLayout = true,
                PredefinedLayoutResource = ClassicalLayoutResource
            });
        }


        /// <summary>
        /// Built-in workspaces always come first, in the order modern then classical, followed by
        /// the project's workspaces in project order.
        /// </summary>
        public static List<WorkspaceProjectItem> GetWorkspaces()
        {
            List<WorkspaceProjectItem> res = new List<WorkspaceProjectItem>();
            GetPredefinedWorkspaces(res);
            res.AddRange(DatabaseProject.Instance.Workspaces);
            return res;
        }

    }

}
