using System;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Settings
{
    /// <summary>
    /// General options of one project. The project keeps its own copy in the project file
    /// (DatabaseProject.GeneralSettings, an XML sub-element); Default holds the values used when no
    /// project is open.
    /// </summary>
    public class Project_GeneralSettings
    {
        private static readonly Project_GeneralSettings _default = new Project_GeneralSettings();

        public static Project_GeneralSettings Default
        {
            get { return _default; }
        }

        public Project_GeneralSettings()
        {
            Reset();
        }

        /// <summary>
        /// When set, database models are cached only for the databases saved in the project, not
        /// for connections opened on the fly.
        /// </summary>
        [XmlElem]
        public bool CacheOnlyModelsInProject { get; set; }

        /// <summary>
        /// Restores the default values.
        /// </summary>
        public void Reset()
        {
            CacheOnlyModelsInProject = false;
        }
    }
}
