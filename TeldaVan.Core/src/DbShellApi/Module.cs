/*
 * When run, executes its child commands through RunContainer.
 */
using DbShell.Common;
using DbShell.Core.Utility;

namespace TeldaVan.Core.DbShellApi
{
    public class Module : RunnableContainer
    {
        protected override void DoRun(IShellContext context)
        {
            RunContainer(context);
        }
    }
}
