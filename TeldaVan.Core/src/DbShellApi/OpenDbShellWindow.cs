/*
 * When run, loads its text content with an empty GlobalModel and opens a new DbShell window
 * prefilled with that text.
 */
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.MainWindow;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class OpenDbShellWindow : TextHolderBase
    {
        protected override void DoRun(IShellContext context)
        {
            GlobalModel info = new GlobalModel();
            string text = LoadTextContent(info, context);
            MainWindowModel.Instance.NewDbShellWindow(text);
        }

    }
}
