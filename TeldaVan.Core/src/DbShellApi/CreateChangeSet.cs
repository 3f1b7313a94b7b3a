/*
 * When run, asks the main window model singleton to open a new change set window; the shell
 * context is not used.
 */
using TeldaVan.Core.MainWindow;
using DbShell.Common;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class CreateChangeSet : RunnableBase
    {
        protected override void DoRun(IShellContext context)
        {
            MainWindowModel.Instance.NewChangeSetWindow();
        }
    }
}
