using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.SqlProfiler
{
	/// <summary>
	/// Filters of the server trace (an empty value adds no filter) and the size of the live event
	/// list; kept in the profiler file's Variables table. Duration is in milliseconds.
	/// </summary>
	public class TraceFilters
	{
		[XmlElem]
		public int? Duration { get; set; }
		[XmlElem]
		public IntFilterCondition DurationFilterCondition { get; set; } = IntFilterCondition.GreaterThan;
		[XmlElem]
		public int? Reads { get; set; }
		[XmlElem]
		public IntFilterCondition ReadsFilterCondition { get; set; } = IntFilterCondition.GreaterThan;
		[XmlElem]
		public int? Writes { get; set; }
		[XmlElem]
		public IntFilterCondition WritesFilterCondition { get; set; } = IntFilterCondition.GreaterThan;
		[XmlElem]
		public int? CPU { get; set; }
		[XmlElem]
		public IntFilterCondition CpuFilterCondition { get; set; } = IntFilterCondition.GreaterThan;
		[XmlElem]
		public int? SPID { get; set; }
		[XmlElem]
		public IntFilterCondition SPIDFilterCondition { get; set; }

		[XmlElem]
		public string LoginName { get; set; }
		[XmlElem]
		public StringFilterCondition LoginNameFilterCondition { get; set; }
		[XmlElem]
		public string DatabaseName { get; set; }
		[XmlElem]
		public StringFilterCondition DatabaseNameFilterCondition { get; set; }
		[XmlElem]
		public string TextData { get; set; }
		[XmlElem]
		public StringFilterCondition TextDataFilterCondition { get; set; }
		[XmlElem]
		public string ApplicationName { get; set; }
		[XmlElem]
		public StringFilterCondition ApplicationNameFilterCondition { get; set; }

		[XmlElem]
		public int MaximumEventCount { get; set; } = 10000;
	}
}
