/*
 * Pairs a column index with the condition expression compiled for that column.
 */
using DbShell.Driver.Common.ChangeSet;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetCompiledCondition
    {
        public int ColumnIndex;
        public DmlfConditionBase Expression;
    }
}
