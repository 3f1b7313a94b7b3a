/*
 * When run, opens a new diagram window through the main window model, passing null as its only
 * argument.
 */
using TeldaVan.Core.MainWindow;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class OpenDiagramWindow : RunnableBase
    {

        protected override void DoRun(IShellContext context)
        {
            MainWindowModel.Instance.NewDiagramWindow(null);
        }
    }
}
