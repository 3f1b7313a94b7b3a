/*
 * Empty model object handed to LoadTextContent when text content is loaded.
 */
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using DbShell.Common;
using DbShell.Core;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.DbShellApi.Utility
{
    public class GlobalModel
    {
    }
}
