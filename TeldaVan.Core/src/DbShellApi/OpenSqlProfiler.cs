/*
 * When run, opens a SQL profiler window for the server of the current database connection. With no
 * current connection it shows an error dialog and opens nothing.
 */
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.SqlProfiler;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class OpenSqlProfiler : RunnableBase
    {
        protected override void DoRun(IShellContext context)
        {
            if (TeldaVan.Core.Project.DatabaseConnection.CurrentItem == null) {
                TeldaVan.Core.Utility.Injecting.Dialog.Error("Cannot open profiler when disconnected. Please connect to some database at first");
                return;
            }
            SqlProfilerViewModel.OpenNewWindow(TeldaVan.Core.Project.DatabaseConnection.CurrentItem.ServerItem);
        }
    }
}
