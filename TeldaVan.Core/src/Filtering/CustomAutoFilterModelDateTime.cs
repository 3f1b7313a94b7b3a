using System;
using System.Collections.Generic;
using System.Globalization;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Filtering
{
    /// <summary>
    /// Custom filter of a date column: equals, before or after a date (a date without time stands
    /// for the whole day).
    /// </summary>
    public class CustomAutoFilterModelDateTime : CustomAutoFilterModelBase
    {
        private static readonly List<KeyValuePair<string, string>> _operators = new List<KeyValuePair<string, string>>
        {
            Op("=", "is on"), Op("<>", "is not on"), Op("<", "is before"), Op(">", "is after"),
            Op("<=", "is on or before"), Op(">=", "is on or after"),
        };

        public override List<KeyValuePair<string, string>> Operators
        {
            get { return _operators; }
        }

        private static DateTime? ParseDate(string value)
        {
            DateTime res;
            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out res)
                || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out res))
                return res;
            return null;
        }

        private static string FormatDate(DateTime? value)
        {
            if (value == null)
                return null;
            if (value.Value.TimeOfDay == TimeSpan.Zero)
                return value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return StringTool.DateTimeToStringMinutes(value.Value);
        }

        /// <summary>
        /// A value that reads as a date is written in the sortable form; other texts (e.g. "today")
        /// are kept.
        /// </summary>
        protected override string BuildCondition(string op, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return (op ?? "=") + (FormatDate(ParseDate(value)) ?? value.Trim());
        }
    }
}
