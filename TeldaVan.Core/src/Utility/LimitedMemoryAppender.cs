/*
 * Keeps the most recent log4net events in memory up to a limit and renders them as text;
 * Initialize must run before GetLogText, which reads the shared Instance.
 */
using System.Linq;
using System.IO;
using log4net.Core;

namespace TeldaVan.Core.Utility
{
	public class LimitedMemoryAppender: log4net.Appender.MemoryAppender
	{
		int _limit;

		public static LimitedMemoryAppender Instance { get; private set; }

		public LimitedMemoryAppender(int limit) {
			_limit = limit;
		}

		protected override void Append(log4net.Core.LoggingEvent loggingEvent)
		{
			base.Append(loggingEvent);
			// Drops the oldest events after each append, so at most _limit remain.
			while (m_eventsList.Count > _limit)
			{
				m_eventsList.RemoveAt(0);
			}
		}

		public static void Initialize() {
			Instance = new LimitedMemoryAppender(100);
			((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.AddAppender(Instance);
		}

		public static string GetLogText() {
			var l = Instance.GetEvents();
			StringWriter wr = new StringWriter();
			foreach (var e in l) {
				e.WriteRenderedMessage(wr);
				wr.Write("\n");
				if (e.ExceptionObject!= null) {
					// Exception text follows its message after a blank line.
					wr.Write("\n" + e.ExceptionObject);
				}
			}
			return wr.ToString();
        }
	}
}
