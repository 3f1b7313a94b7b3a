using DbShell.Driver.Common.DmlFramework;

namespace TeldaVan.Core.GridView
{
    /// <summary>
    /// Filter of one grid column: the text the user typed and the conditions parsed from it, one
    /// on the select's column expression and one on the local storage column. A condition is null
    /// when the text could not be parsed.
    /// </summary>
    public class FilterItem
    {
        public string Expression;
        public DmlfConditionBase Condition;
        public DmlfConditionBase StorageCondition;
    }
}
