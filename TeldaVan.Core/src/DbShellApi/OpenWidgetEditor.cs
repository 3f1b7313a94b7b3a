/*
 * When run, opens a new widget designer window only if the licensing check for the widget_designer
 * feature passes; otherwise it does nothing.
 */
using TeldaVan.Core.MainWindow;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class OpenWidgetEditor: RunnableBase
    {
        protected override void DoRun(IShellContext context)
        {
            if (!TeldaVan.Core.Project.Licensing.CheckFeature("widget_designer", "Feature: Widget designer")) {
                return;
            }
            MainWindowModel.Instance.NewWidgetDesignerWindow(null, null);
        }
    }
}
