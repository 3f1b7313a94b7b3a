/*
 * Compiles an update item against the table's columns. The base constructor is called first, then
 * the conditions are compiled, and values are resolved only while CanBeUsed is still true. Each
 * value whose column is found is kept with its column index and its raw value.
 */
using System.Collections.Generic;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.ChangeSet;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.CommonDataLayer;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetCompiledUpdateItem : ChangeSetCompiledConditionItem
    {
        public List<ChangeSetCompiledValue> Values = new List<ChangeSetCompiledValue>();

        public ChangeSetCompiledUpdateItem(ChangeSetCompiledModel changeSet, ChangeSetUpdateItem item)
            : base(changeSet, item)
        {
            CanBeUsed = true;
            CompileConditions(item.Conditions);
            if (!CanBeUsed)
                return;
            foreach (var val in item.Values)
            {
                int foundcol = FindColumnIndex(val.Column);
                // A value naming a column the table lacks is dropped without error, so the
                // compiled list may be shorter than item.Values.
                if (foundcol < 0)
                    continue;
                Values.Add(new ChangeSetCompiledValue()
                {
                    Column = foundcol,
                    Value = val.Value,
                });
            }
        }
    }

    public class ChangeSetCompiledValue
    {
        public int Column;
        public object Value;
    }
}
