/*
 * Flags that choose which trace event classes the profiler records. Each flag is serialized as its
 * own XML element. Only completed batches and completed RPC calls are on by default, so a new
 * profiler traces finished statements until more events are selected.
 */
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.SqlProfiler
{
	/// <summary>
	/// Which events the profiler traces; kept in the profiler file's Variables table.
	/// </summary>
	public class TraceEvents
	{
		[XmlElem]
		public bool LoginLogout { get; set; }
		[XmlElem]
		public bool ExistingConnection { get; set; }
		[XmlElem]
		public bool BatchCompleted { get; set; } = true;
		[XmlElem]
		public bool BatchStarting { get; set; }
		[XmlElem]
		public bool RPCStarting { get; set; }
		[XmlElem]
		public bool RPCCompleted { get; set; } = true;
		[XmlElem]
		public bool SPStmtCompleted { get; set; }
		[XmlElem]
		public bool SPStmtStarting { get; set; }
		[XmlElem]
		public bool UserErrorMessage { get; set; }
		[XmlElem]
		public bool BlockedProcessPeport { get; set; }
		[XmlElem]
		public bool SQLStmtStarting { get; set; }
		[XmlElem]
		public bool SQLStmtCompleted { get; set; }
	}
}
