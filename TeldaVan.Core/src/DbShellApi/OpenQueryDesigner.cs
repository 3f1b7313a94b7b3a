/*
 * When run, opens a new query designer window only if the licensing check for the query_designer
 * feature passes; otherwise it does nothing.
 */
using TeldaVan.Core.MainWindow;
using DbShell.Common;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class OpenQueryDesigner: RunnableBase
    {
        protected override void DoRun(IShellContext context)
        {
            if (!TeldaVan.Core.Project.Licensing.CheckFeature("query_designer", "Feature: Query designer")) {
                return;
            }
            MainWindow.MainWindowModel.Instance.NewQueryDesignerWindow(null, null, false);
        }
    }
}
