/*
 * Builds a 256-entry name table once. Each class id starts as "Event n", and the known trace
 * classes get display names, so any id from 0 to 255 can be indexed.
 */
using System.Linq;

namespace TeldaVan.Core.SqlProfiler
{
	/// <summary>
	/// Display names of the trace event classes, indexed by event class id.
	/// </summary>
	public static class ProfilerEvents
	{
		public static readonly string[] Names = CreateNames();

		static string[] CreateNames()
		{
			// An id without a name, for example 99, shows as "Event 99".
			var res = Enumerable.Range(0, 256).Select(i => "Event " + i).ToArray();
			res[10] = "RPC:Completed";
			res[11] = "RPC:Starting";
			res[12] = "SQL:BatchCompleted";
			res[13] = "SQL:BatchStarting";
			res[14] = "Audit Login";
			res[15] = "Audit Logout";
			res[17] = "ExistingConnection";
			res[40] = "SQL:StmtStarting";
			res[41] = "SQL:StmtCompleted";
			res[44] = "SP:StmtStarting";
			res[45] = "SP:StmtCompleted";
			res[137] = "Blocked process report";
			res[162] = "User Error Message";
			return res;
		}
	}
}
