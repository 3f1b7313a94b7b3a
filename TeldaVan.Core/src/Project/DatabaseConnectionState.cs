/*
 * Declares the ways a database structure can be loaded, and an immutable snapshot of a
 * connection's status made of three flags that are set once in the constructor.
 */
using DbShell.Driver.Common.AbstractDb;
using System.Data.Common;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Sql;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.Core.Project
{
	public enum DatabaseLoadMode
	{
		Full,
		Incremental,
		CheckConsistency
	}
	
    public class DatabaseConnectionState
    {
        public readonly bool IsOnline;
        public readonly bool IsAnalysed;
        public readonly bool IsWaiting;

        /// <summary>
        /// All flags default to false, so new DatabaseConnectionState() describes a connection that
        /// is offline, not analysed and not waiting.
        /// </summary>
        public DatabaseConnectionState(bool online = false, bool analysed = false, bool waiting = false)
        {
            IsOnline = online;
            IsAnalysed = analysed;
            IsWaiting = waiting;
        }
    }
}
