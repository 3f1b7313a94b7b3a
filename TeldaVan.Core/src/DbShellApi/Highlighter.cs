/*
 * Holds a syntax highlighting definition for a file type. Running it registers it with the module
 * manager, and LoadDefinition reads its text later.
 */
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class Highlighter : TextHolderBase, TeldaVan.Core.DbShellApi.Utility.IAddonHolder
    {

        protected override void DoRun(IShellContext context)
        {
            ModuleManager.Instance.Add(this);
        }

        [DbShell.Driver.Common.Utility.XamlProperty]
        public string AddonId { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public string FileType { get; set; }

        /// <summary>
        /// Loads the text with a fresh GlobalModel and a new context from TeldaVanScripting, so it
        /// needs no running shell.
        /// </summary>
        public string LoadDefinition()
        {
            GlobalModel info = new GlobalModel();
            return LoadTextContent(info, TeldaVanScripting.CreateShellContext());
        }
    }


}
