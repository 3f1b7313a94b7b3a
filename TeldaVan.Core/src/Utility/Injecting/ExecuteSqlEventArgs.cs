using System;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Utility.Injecting
{
    /// <summary>
    /// SQL waiting for the user's confirmation; the handler sets Result to true when the SQL may
    /// run.
    /// </summary>
    public class ExecuteSqlEventArgs : EventArgs
    {
        public ExecuteSqlEventArgs(string sql, DatabaseConnection connection)
        {
            Sql = sql;
            Connection = connection;
        }

        public string Sql { get; private set; }

        /// <summary>
        /// The connection the SQL is meant for; null for the current one.
        /// </summary>
        public DatabaseConnection Connection { get; private set; }

        public bool Result { get; set; }
    }
}
