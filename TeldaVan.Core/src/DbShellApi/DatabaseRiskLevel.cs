/*
 * Defines a named, colored risk level that registers itself with the module manager when run.
 * GetColor later resolves a level's display color by name from the registered levels.
 */
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.Project;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;
using System.Linq;

namespace TeldaVan.Core.DbShellApi
{
    public class DatabaseRiskLevel : RunnableWrapper, TeldaVan.Core.DbShellApi.Utility.IAddonHolder
    {
        public const string DefaltColor = "#CCCCCC";
        public const string UndefinedName = "Undefined";

        [DbShell.Driver.Common.Utility.XamlProperty]
        public string Name { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public int Level { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public string Color { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public string AddonId { get; set; }


        protected override void MakeRegistrations()
        {
            ModuleManager.Instance.Add(this);
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Returns the Color of the first entry in ModuleManager.Instance.DatabaseRiskLevels whose
        /// Name matches exactly and case-sensitively, else DefaltColor. A matching level with no
        /// Color yields null, not the default.
        /// </summary>
        public static string GetColor(string name)
        {
            var flt = ModuleManager.Instance.DatabaseRiskLevels.FirstOrDefault(l => l.Name == name);
            if (flt != null) {
                return flt.Color;
            }
            return DefaltColor;
        }
    }
}
