/*
 * Compiled form of a change-set delete item: marked usable, with its conditions compiled through
 * the base class during construction.
 */
using DbShell.Driver.Common.ChangeSet;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetCompiledDeleteItem : ChangeSetCompiledConditionItem
    {
        public ChangeSetCompiledDeleteItem(ChangeSetCompiledModel changeSet, ChangeSetDeleteItem item)
            : base(changeSet, item)
        {
            CanBeUsed = true;
            CompileConditions(item.Conditions);
        }
    }
}
