/*
 * When run, opens a new job window through the main window model, passing null.
 */
using TeldaVan.Core.MainWindow;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class OpenJobWindow : RunnableBase
    {
        protected override void DoRun(IShellContext context)
        {
            MainWindowModel.Instance.NewJobWindow(null);
        }

    }
}
