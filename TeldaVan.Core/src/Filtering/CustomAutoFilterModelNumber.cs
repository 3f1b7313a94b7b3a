using System.Collections.Generic;
using System.Globalization;

namespace TeldaVan.Core.Filtering
{
    /// <summary>
    /// Custom filter of a number column: comparisons with a number (e.g. "&gt;=10 &lt;20").
    /// </summary>
    public class CustomAutoFilterModelNumber : CustomAutoFilterModelBase
    {
        private static readonly List<KeyValuePair<string, string>> _operators = new List<KeyValuePair<string, string>>
        {
            Op("=", "equals"), Op("<>", "does not equal"), Op(">", "is greater than"), Op(">=", "is greater than or equal to"),
            Op("<", "is less than"), Op("<=", "is less than or equal to"),
        };

        public override List<KeyValuePair<string, string>> Operators
        {
            get { return _operators; }
        }

        /// <summary>
        /// The value is written with a decimal point, whichever separator the user typed.
        /// </summary>
        protected override string BuildCondition(string op, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            decimal number;
            string text = value.Trim();
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number)
                || decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                text = number.ToString(CultureInfo.InvariantCulture);
            return (op ?? "=") + text;
        }
    }
}
