using System.Collections.Generic;

namespace TeldaVan.Core.Filtering
{
    /// <summary>
    /// Custom filter of an object search box (quick search of tables, views and other objects):
    /// the names must contain the given words; AND joins the words with a space, OR with "|".
    /// </summary>
    public class CustomAutoFilterModelObject : CustomAutoFilterModelBase
    {
        private static readonly List<KeyValuePair<string, string>> _operators = new List<KeyValuePair<string, string>>
        {
            Op("contains", "contains"),
        };

        public override List<KeyValuePair<string, string>> Operators
        {
            get { return _operators; }
        }

        public override string Message
        {
            get { return "Show objects whose name:"; }
        }

        protected override string OrSeparator
        {
            get { return " | "; }
        }

        protected override string BuildCondition(string op, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return value.Trim();
        }
    }
}
