using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// A time range, either predefined (relative to today, recomputed on each construction) or
    /// custom with fixed bounds. IntervalId is the stored form: the enum name, such as "LastWeek",
    /// or "from|to" in the sortable "s" format. From and To are inclusive; a predefined range ends
    /// at 23:59:59 of its last day. Weeks start on the current culture's first day of the week.
    /// </summary>
    public class TimeInterval
    {
        private const string DateFormat = "s";

        public TimeInterval(PredefinedTimeInterval interval)
        {
            SetPredefined(interval);
        }

        public TimeInterval(DateTime from, DateTime to)
        {
            From = from;
            To = to;
        }

        /// <summary>
        /// A null, empty or unreadable id gives Today.
        /// </summary>
        public TimeInterval(string intervalId)
        {
            PredefinedTimeInterval predefined;
            if (!String.IsNullOrEmpty(intervalId) && Char.IsLetter(intervalId[0])
                && Enum.TryParse(intervalId, out predefined) && Enum.IsDefined(typeof(PredefinedTimeInterval), predefined))
            {
                SetPredefined(predefined);
                return;
            }
            var parts = (intervalId ?? "").Split('|');
            DateTime from, to;
            if (parts.Length == 2
                && DateTime.TryParseExact(parts[0], DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
                && DateTime.TryParseExact(parts[1], DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out to))
            {
                From = from;
                To = to;
                return;
            }
            SetPredefined(PredefinedTimeInterval.Today);
        }

        public PredefinedTimeInterval? PredefinedInterval { get; private set; }

        public DateTime From { get; private set; }

        public DateTime To { get; private set; }

        public string IntervalId
        {
            get
            {
                if (PredefinedInterval.HasValue)
                    return PredefinedInterval.Value.ToString();
                return From.ToString(DateFormat, CultureInfo.InvariantCulture) + "|" + To.ToString(DateFormat, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// For example "Last week (6/1/2026 - 6/7/2026)", or "6/1/2026 8:00 AM - 6/1/2026 5:00 PM"
        /// for a custom range.
        /// </summary>
        public string IntervalText
        {
            get
            {
                if (PredefinedInterval.HasValue)
                {
                    string name = Regex.Replace(PredefinedInterval.Value.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
                    name = name.Substring(0, 1) + name.Substring(1).ToLower();
                    return String.Format("{0} ({1:d} - {2:d})", name, From, To);
                }
                return String.Format("{0:g} - {1:g}", From, To);
            }
        }

        /// <summary>
        /// The date part of date with the time of day of time.
        /// </summary>
        public static DateTime CombineDateTime(DateTime date, DateTime time)
        {
            return date.Date + time.TimeOfDay;
        }

        private void SetPredefined(PredefinedTimeInterval interval)
        {
            PredefinedInterval = interval;
            var today = DateTime.Today;
            int weekShift = ((int)today.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
            var week = today.AddDays(-weekShift);
            var month = new DateTime(today.Year, today.Month, 1);
            var year = new DateTime(today.Year, 1, 1);
            DateTime start, end;
            switch (interval)
            {
                case PredefinedTimeInterval.Yesterday: start = today.AddDays(-1); end = today; break;
                case PredefinedTimeInterval.Tomorrow: start = today.AddDays(1); end = today.AddDays(2); break;
                case PredefinedTimeInterval.ThisWeek: start = week; end = week.AddDays(7); break;
                case PredefinedTimeInterval.LastWeek: start = week.AddDays(-7); end = week; break;
                case PredefinedTimeInterval.NextWeek: start = week.AddDays(7); end = week.AddDays(14); break;
                case PredefinedTimeInterval.ThisMonth: start = month; end = month.AddMonths(1); break;
                case PredefinedTimeInterval.LastMonth: start = month.AddMonths(-1); end = month; break;
                case PredefinedTimeInterval.NextMonth: start = month.AddMonths(1); end = month.AddMonths(2); break;
                case PredefinedTimeInterval.ThisYear: start = year; end = year.AddYears(1); break;
                case PredefinedTimeInterval.LastYear: start = year.AddYears(-1); end = year; break;
                case PredefinedTimeInterval.NextYear: start = year.AddYears(1); end = year.AddYears(2); break;
                default: start = today; end = today.AddDays(1); break;
            }
            From = start;
            To = end.AddSeconds(-1);
        }
    }
}
