/*
 * When run, opens a new related data sync window through the main window model, passing null, null
 * and false.
 */
using TeldaVan.Core.MainWindow;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class OpenRelatedDataSyncWindow : RunnableBase
    {
        protected override void DoRun(IShellContext context)
        {
            MainWindowModel.Instance.NewRelatedDataSyncWindow(null, null, false);
        }
    }
}
