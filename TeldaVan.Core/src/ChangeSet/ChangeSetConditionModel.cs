/*
 * Editor model for one condition of a change-set item: a column name plus the filter expression
 * inherited from ColumnFilterModel. Every edit to the column or filter asks the owning item to
 * refresh its ConditionText. Column edits and removal also mark the whole change set as modified.
 * The column's type comes from the database structure, looked up through the owning item's table
 * name, and falls back to the base type when the table or column is unknown. GetDbShellObject and
 * LoadFromDbShell convert to and from the plain ChangeSetCondition.
 */
using TeldaVan.Core.Filtering;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.ChangeSet;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Structure;
using System.Collections.Generic;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetConditionModel : ColumnFilterModel
    {
        private string _columnName;
        internal ChangeSetEditorItemModel _item;

        public ChangeSetConditionModel(ChangeSetEditorItemModel item)
        {
            _item = item;
        }

        public ChangeSetEditorItemModel Item
        {
            get { return _item; }
        }

        public string ColumnName
        {
            get { return _columnName; }
            set
            {
                _columnName = value;
                NotifyChanged("Column");
                this._item.NotifyChanged("ConditionText");
                this._item._changeset.Modify();
            }
        }

        protected override bool ClearFilterEnabled()
        {
            return true;
        }

        protected override void ClearFilter()
        {
            // Clearing the filter removes this condition from the owning item, rather than just
            // emptying its expression.
            _item.Conditions.Remove(this);
            this._item._changeset.Modify();
        }

        public override DbTypeBase CommonType
        {
            get
            {
                // Both lookups can miss, for example while the table name is still being typed, so
                // each miss falls back to the base type.
                var ti = this.Item._changeset.DatabaseStructure.FindTableLike(_item.TableName);
                if (ti == null)
                    return base.CommonType;
                var col = ti.FindColumn(ColumnName);
                if (col == null)
                    return base.CommonType;
                return col.CommonType;
            }
        }

        public ChangeSetCondition GetDbShellObject()
        {
            return new ChangeSetCondition()
            {
                Column = ColumnName,
                Expression = Filter,
            };
        }

        public void LoadFromDbShell(ChangeSetCondition condition)
        {
            // This goes through the ColumnName setter, so loading a condition already calls Modify
            // on the change set.
            ColumnName = condition.Column;
            Filter = condition.Expression;
        }

        public override void OnFilterUserChanged()
        {
            base.OnFilterUserChanged();
            this._item.NotifyChanged("ConditionText");
        }

        public override void OnFilterChanged()
        {
            base.OnFilterChanged();
            this._item.NotifyChanged("ConditionText");
        }

    }
}
