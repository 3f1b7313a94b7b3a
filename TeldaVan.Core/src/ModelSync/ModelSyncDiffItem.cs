using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.DbDiff;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.ModelSync
{
    /// <summary>
    /// One row of a model comparison: a database object, or a column or key of a table, with what
    /// the synchronization does to it. Rows with a change start checked.
    /// </summary>
    public class ModelSyncDiffItem : ViewModelBase
    {
        private bool _isChecked;
        private DbDiffActionType _actionType;

        public ModelSyncDiffItem(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public List<ModelSyncDiffItem> Columns { get; private set; } = new List<ModelSyncDiffItem>();
        public List<ModelSyncDiffItem> Keys { get; private set; } = new List<ModelSyncDiffItem>();

        public DbDiffActionType ActionType
        {
            get { return _actionType; }
            set
            {
                _actionType = value;
                IsChecked = value != DbDiffActionType.Unchanged;
                NotifyChanged(nameof(ActionType));
            }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; NotifyChanged(nameof(IsChecked)); }
        }

        /// <summary>
        /// The row of the given name in the list, added (unchanged) when missing.
        /// </summary>
        public static ModelSyncDiffItem Find(List<ModelSyncDiffItem> list, string name)
        {
            var item = list.FirstOrDefault(x => x.Name == name);
            if (item == null)
            {
                item = new ModelSyncDiffItem(name);
                list.Add(item);
            }
            return item;
        }

        /// <summary>
        /// Names the object an alter step works on: its table or routine (top), and for a column or
        /// key step also the column or key, e.g. ("dbo.orders", "customer_id", true).
        /// </summary>
        public static string Describe(AlterOperation op, out string sub, out bool isColumn)
        {
            var obj = op.OldObject ?? op.NewObject ?? op.RecreateOld;
            var col = obj as ColumnInfo;
            var cnt = obj as ConstraintInfo;
            isColumn = col != null;
            sub = col != null ? col.Name : cnt?.ConstraintName;
            var top = (NamedObjectInfo)col?.OwnerTable ?? (NamedObjectInfo)cnt?.OwnerTable ?? obj as NamedObjectInfo;
            return top?.FullName?.ToString();
        }
    }
}
