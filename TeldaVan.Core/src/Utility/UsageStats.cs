using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeldaVan.Core.Settings;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Collects usage events. Add hands out the event so the caller can fill in its values; the
    /// events are written to the usage-stats folder on the next Add and when the program exits,
    /// and only while the user allows statistics (Allowed), otherwise they are dropped.
    /// </summary>
    public static class UsageStats
    {
        private static readonly List<UsageStatsEvent> _pending = new List<UsageStatsEvent>();

        static UsageStats()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Flush();
        }

        public static bool Allowed
        {
            get { return GeneralSettings.Default.AllowUploadStats; }
        }

        public static UsageStatsEvent Add(string eventType)
        {
            Flush();
            var evt = new UsageStatsEvent(eventType);
            lock (_pending)
            {
                _pending.Add(evt);
            }
            return evt;
        }

        /// <summary>
        /// Each event becomes one line of key=value pairs separated by tabs, with keys and values
        /// escaped as URI data, in one file per day.
        /// </summary>
        private static void Flush()
        {
            lock (_pending)
            {
                var events = _pending.ToArray();
                _pending.Clear();
                if (events.Length == 0)
                    return;
                try
                {
                    if (!Allowed)
                        return;
                    var lines = events.Select(evt => String.Join("\t", evt.Values.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value ?? ""))));
                    string file = Path.Combine(Directories.UsageStatsDirectory, "usage-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                    System.IO.File.AppendAllLines(file, lines);
                }
                catch (Exception)
                {
                    // Statistics are optional; a failure to store them never disturbs the program.
                }
            }
        }
    }
}
