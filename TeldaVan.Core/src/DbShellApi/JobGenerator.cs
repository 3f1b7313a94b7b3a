/*
 * Generates job text for an application object from a Razor template; running it only registers it
 * with the module manager.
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
using System.IO;

namespace TeldaVan.Core.DbShellApi
{
    public class JobGenerator : AppObjectGeneratorBase
    {
        protected override void DoRun(IShellContext context)
        {
            ModuleManager.Instance.Add(this);
        }



        /// <summary>
        /// Parses the template loaded through context and writes each output piece to tw. obj
        /// initializes the template before it renders.
        /// </summary>
        public void GenerateJob(TextWriter tw, TeldaVan.Core.AppObjects.AppObject obj, IShellContext context)
        {
            Action<IRazorTemplate, IShellContext> init = (tpl, ctx) =>
            {
                obj.InitializeTemplate(tpl);
            };
            RazorScripting.ParseRazor(LoadTemplate(context), x => tw.Write(x), obj, init);
        }
    }
}
