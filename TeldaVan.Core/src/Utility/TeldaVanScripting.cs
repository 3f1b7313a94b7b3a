using DbShell.Common;
using DbShell.Core.Runtime;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Prepares DbShell contexts for the program: scripts, templates and data sources run against
    /// the current database connection by default.
    /// </summary>
    public static class TeldaVanScripting
    {
        /// <summary>
        /// A new top-level context, already initialized; the caller disposes it.
        /// </summary>
        public static IShellContext CreateShellContext()
        {
            var context = new ShellContext(null);
            InitializeContext(context);
            return context;
        }

        /// <summary>
        /// Without a current connection the context keeps no default connection, and scripts must
        /// name their connections themselves.
        /// </summary>
        public static void InitializeContext(IShellContext context)
        {
            var connection = DatabaseConnection.Current;
            if (connection != null)
            {
                context.SetDefaultConnection(connection.ProviderString);
            }
        }
    }
}
