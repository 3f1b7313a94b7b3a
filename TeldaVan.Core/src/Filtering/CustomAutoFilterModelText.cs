using System.Collections.Generic;

namespace TeldaVan.Core.Filtering
{
    /// <summary>
    /// Custom filter of a text column: equals, begins with, ends with, contains and their
    /// negations. Equality takes the value quoted, the others as a pattern (* for any text).
    /// </summary>
    public class CustomAutoFilterModelText : CustomAutoFilterModelBase
    {
        private static readonly List<KeyValuePair<string, string>> _operators = new List<KeyValuePair<string, string>>
        {
            Op("=", "equals"), Op("<>", "does not equal"), Op("begins", "begins with"), Op("ends", "ends with"),
            Op("contains", "contains"), Op("notcontains", "does not contain"),
        };

        public override List<KeyValuePair<string, string>> Operators
        {
            get { return _operators; }
        }

        protected override string BuildCondition(string op, string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            string quoted = "\"" + value.Replace("\"", "\"\"") + "\"";
            switch (op)
            {
                case "<>":
                    return "<>" + quoted;
                case "begins":
                    return value + "*";
                case "ends":
                    return "*" + value;
                case "contains":
                    return "*" + value + "*";
                case "notcontains":
                    return "!*" + value + "*";
                default:
                    return "=" + quoted;
            }
        }
    }
}
