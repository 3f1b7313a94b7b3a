using System.Collections.Generic;
using DbShell.Driver.Common.ChangeSet;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.ChangeSet
{
    /// <summary>
    /// Compiled change set item with conditions (update or delete): each condition is bound to the
    /// index of its column in the current results, so the item can be tested against loaded rows.
    /// </summary>
    public abstract class ChangeSetCompiledConditionItem
    {
        public ChangeSetCompiledModel CompiledModel;

        /// <summary>
        /// False when a condition names a column missing from the results or can't be parsed; such
        /// an item matches no row.
        /// </summary>
        public bool CanBeUsed;

        public List<ChangeSetCompiledCondition> Conditions = new List<ChangeSetCompiledCondition>();

        /// <summary>
        /// The client item (ChangeSetUpdateItem or ChangeSetDeleteItem). Typed dynamically so that
        /// callers reach the members and overloads of the concrete item type.
        /// </summary>
        public dynamic Item { get; private set; }

        protected ChangeSetCompiledConditionItem(ChangeSetCompiledModel changeSet, ChangeSetItem item)
        {
            CompiledModel = changeSet;
            Item = item;
        }

        /// <summary>
        /// Index of the item's target table column in the results, or -1.
        /// </summary>
        protected int FindColumnIndex(string column)
        {
            return CompiledModel.FindColumnIndex(((ChangeSetItem)Item).TargetTable, column);
        }

        protected void CompileConditions(List<ChangeSetCondition> conditions)
        {
            Conditions.Clear();
            var table = ((ChangeSetItem)Item).TargetTable;
            foreach (var cond in conditions)
            {
                int index = FindColumnIndex(cond.Column);
                if (index < 0)
                {
                    CanBeUsed = false;
                    return;
                }
                var column = CompiledModel.FindColumnInfo(table, cond.Column);
                var expr = new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = cond.Column } };
                var parsed = FilterParserTool.ParseFilterExpression(column?.CommonType, expr, cond.Expression);
                if (parsed == null)
                {
                    CanBeUsed = false;
                    return;
                }
                Conditions.Add(new ChangeSetCompiledCondition { ColumnIndex = index, Expression = parsed });
            }
        }

        /// <summary>
        /// Tests the row's original values, i.e. the row as stored in the database, so a row whose
        /// key cells were edited still matches. An item without conditions matches every row.
        /// </summary>
        public bool EvalCondition(CdlRow row)
        {
            if (!CanBeUsed || row == null)
                return false;
            foreach (var cond in Conditions)
            {
                if (!cond.Expression.EvalCondition(new RowValueNamespace(row.Original, cond.ColumnIndex)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gives the value of one row cell to a condition, which refers to a single column.
        /// </summary>
        class RowValueNamespace : IDmlfNamespace
        {
            readonly ICdlRecord _record;
            readonly int _index;

            public RowValueNamespace(ICdlRecord record, int index)
            {
                _record = record;
                _index = index;
            }

            public object GetValue(string variable)
            {
                if (_index >= _record.FieldCount)
                    return null;
                var value = _record.GetValue(_index);
                return value is System.DBNull ? null : value;
            }
        }
    }
}
