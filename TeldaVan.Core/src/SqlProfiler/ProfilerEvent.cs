using System;

namespace TeldaVan.Core.SqlProfiler
{
	/// <summary>
	/// One row of a server trace. Duration is in microseconds, as the server records it.
	/// </summary>
	public class ProfilerEvent
	{
		public int EventClass;
		public string TextData;
		public string LoginName;
		public int DatabaseID;
		public string DatabaseName;
		public string ApplicationName;
		public long Duration;
		public int CPU;
		public long Reads;
		public long Writes;
		public int SPID;
		public DateTime StartTime;
		public DateTime EndTime;
		public long EventSequence;
	}
}
