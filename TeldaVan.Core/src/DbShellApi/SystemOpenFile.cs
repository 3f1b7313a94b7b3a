/*
 * When run, expands variables in File, resolves the result for execution and starts it through the
 * operating system shell, so documents open in their associated application.
 */
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;
using System;
using System.Diagnostics;

namespace TeldaVan.Core.DbShellApi
{
    public class SystemOpenFile : RunnableBase
    {
        [DbShell.Driver.Common.Utility.XamlProperty]
        public string File { get; set; }

        protected override void DoRun(IShellContext context)
        {
            Process.Start(new ProcessStartInfo(context.ResolveFile(context.Replace(File), ResolveFileMode.ForExecute)) { UseShellExecute = true });
        }
    }
}
