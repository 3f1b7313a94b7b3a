/*
 * Produces SQL for an application object from a Razor template. When run, it registers itself with
 * the module manager as an ISqlGenerator.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.RazorModels;
using DbShell.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using System;

namespace TeldaVan.Core.DbShellApi
{
    public partial class SqlGenerator : AppObjectGeneratorBase, ISqlGenerator
    {
        protected override void DoRun(IShellContext context)
        {
            ModuleManager.Instance.Add((ISqlGenerator)this);
        }

        /// <summary>
        /// Renders this generator's template for obj into the dumper, with obj initializing the
        /// template before parsing.
        /// </summary>
        public void GenerateSql(ISqlDumper dmp, AppObject obj, IShellContext context)
        {
            Action<IRazorTemplate, IShellContext> init = (tpl, ctx) =>
            {
                obj.InitializeTemplate(tpl);
            };
            // Each output piece is passed to dmp.WriteRaw as it is rendered.
            RazorScripting.ParseRazor(LoadTemplate(context), dmp.WriteRaw, obj, init);
        }
    }
}
