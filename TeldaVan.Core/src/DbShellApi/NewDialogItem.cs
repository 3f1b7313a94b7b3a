/*
 * Describes an entry with folder, name, description and image. Running it only registers it with
 * the module manager; its child commands run later, when Create is called.
 */
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.Project;
using DbShell.Common;
using DbShell.Core.Utility;
using DbShell.Driver.Common;
using DbShell.Driver.Common.Utility;
using System;

namespace TeldaVan.Core.DbShellApi
{
    public class NewDialogItem : RunnableWrapper, TeldaVan.Core.DbShellApi.Utility.IAddonHolder
    {
        [XamlProperty]
        public string Folder { get; set; }

        [XamlProperty]
        public string Name { get; set; }

        [XamlProperty]
        public string Description { get; set; }

        [XamlProperty]
        public String Image { get; set; }

        [XamlProperty]
        public bool IsDefault { get; set; }

        [DbShell.Driver.Common.Utility.XamlProperty]
        public string AddonId { get; set; }

        protected override void MakeRegistrations()
        {
            ModuleManager.Instance.Add(this);
        }

        /// <summary>
        /// Runs the child commands synchronously in a new shell runner rooted at the project
        /// folder.
        /// </summary>
        public void Create() {
            RunSync(new object[] { });
        }
    }
}
