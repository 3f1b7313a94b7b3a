/*
 * When run, loads its text content with an empty GlobalModel and opens a new SQL window with that
 * text and fixed remaining arguments.
 */
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.MainWindow;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class OpenSqlWindow : TextHolderBase
    {
        protected override void DoRun(IShellContext context)
        {
            GlobalModel info = new GlobalModel();
            string text = LoadTextContent(info, context);
            MainWindowModel.Instance.NewSqlWindow(text, null, false, null, true, false);
        }
    }
}
