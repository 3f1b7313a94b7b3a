/*
 * When run, asks the main window model singleton to open a new local database window; the shell
 * context is not used.
 */
using TeldaVan.Core.MainWindow;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class CreateLocalDb : RunnableBase
    {
        protected override void DoRun(IShellContext context)
        {
            MainWindowModel.Instance.NewLocalDbWindow();
        }
    }
}
