using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.RazorModels;
using DbShell.Core.Utility;
using DbShell.Driver.Common.AbstractDb;

namespace TeldaVan.Core.DbShellApi
{
    public partial class SqlGenerator : AppObjectGeneratorBase, ISqlGenerator
    {
        /// <summary>
        /// Registered through the ISqlGenerator interface, so the module manager files it as a SQL
        /// generator.
        /// </summary>
        protected override void DoRun(IShellContext context)
        {
            ModuleManager.Instance.Add((ISqlGenerator)this);
        }
    }
}
