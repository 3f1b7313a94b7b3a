/*
 * Collects a usage statistics event as string key/value pairs, seeded with the type, local
 * sortable time, run id and a new GUID; Set converts each value and returns the event for
 * chaining.
 */
using System;
using System.Collections.Generic;

namespace TeldaVan.Core.Utility
{
	public class UsageStatsEvent {
		public UsageStatsEvent(string eventType) {
			this["EventType"] = eventType;
			this["GenTime"] = DateTime.Now.ToString("s");
			this["ExecuteId"] = FeedbackTool.ExecuteId.ToString();
			this["EventId"] = Guid.NewGuid().ToString();
		}
		public object this[string key] { get { return Values[key]; } set { Set(key, value); } }

		public Dictionary<string, string> Values = new Dictionary<string,string>();

		public UsageStatsEvent Set(string key, object value) {
			string str;
			// Null becomes "NULL" and a TimeSpan its total seconds in invariant culture, so 1.5
			// seconds gives "1.5".
			if (value == null) { str = "NULL"; } else
			if (value is TimeSpan) {
				str = ((TimeSpan)value).TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
			} else {
				str = value.ToString();
			}
			Values[key] = str;
			return this;
		}
        
	}
}
