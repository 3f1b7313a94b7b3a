/*
 * View model for one entry of a change set being edited: an insert, update or delete against a
 * table, with observable lists of value and condition models. It keeps a back-reference to the
 * editor view model, and most setters and commands call Modify on it. ItemType and the menu
 * actions also call NotifyChangedItems. The LoadItem overloads build the model from plain insert,
 * update and delete items, and GetDbShellObject converts back, choosing the plain type from
 * ItemType. The popup-menu actions generate cascading deletions or key updates from the database
 * structure and splice the resulting items into the editor's list around this one.
 */
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.ChangeSet;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetEditorItemModel : ViewModelBase
    {
        internal ChangeSetEditorViewModel _changeset;

        public ObservableCollection<ChangeSetConditionModel> Conditions
        {
            get;
            private set;
        }

        public ObservableCollection<ChangeSetEditorValueModel> Values
        {
            get;
            private set;
        }

        public ICommand AddConditionCommand
        {
            get;
            private set;
        }

        public ICommand AddValueCommand
        {
            get;
            private set;
        }

        private string _tableName;

        public string TableName
        {
            get { return _tableName; }
            set
            {
                // Conditions and values are copied out and cleared before the name changes, then
                // re-added afterwards. Collection listeners therefore see each entry removed and
                // added again once the new table name is in place. The entries themselves are kept
                // unchanged.
                var conds = new List<ChangeSetConditionModel>(Conditions);
                Conditions.Clear();
                var vals = new List<ChangeSetEditorValueModel>(Values);
                Values.Clear();

                _tableName = value;
                NotifyChanged("TableName");
                // AvailableColumns is computed from TableName, so it has to be announced whenever
                // the name changes.
                NotifyChanged("AvailableColumns");

                foreach (var cond in conds)
                    Conditions.Add(cond);
                foreach (var val in vals)
                    Values.Add(val);

                this._changeset.Modify();
            }
        }

        public List<string> AvailableColumns
        {
            get
            {
                // When no table matches, this returns an empty list, not null.
                var tableinfo = FindTableInfo();
                if (tableinfo != null)
                    return tableinfo.Columns.Select(x => x.Name).ToList();
                else
                    return new List<string>();
            }
        }

        public TableInfo FindTableInfo()
        {
            // Returns null when no table matches; AvailableColumns and AddDeleteReferencedEnabled
            // both check for that.
            return _changeset.DatabaseStructure.FindTableLike(TableName);
        }

        public string ValuesText
        {
            get
            {
                // Each value prints as column=label, where the label comes from the value model's
                // ToString. For example, a number 5 in Id and a 10-byte binary in Data give
                // "Id=5;Data=(10 bytes)".
                return EnumerableExtension.CreateDelimitedText(this.Values.Select(x => x.ColumnName + "=" + x.ToString()), ";");
            }
        }

        public string ConditionText
        {
            get
            {
                // Each condition contributes its column and filter text, and these are joined with
                // " AND ". For example, two conditions give "A f1 AND B f2".
                return EnumerableExtension.CreateDelimitedText(this.Conditions.Select(x => x.ColumnName + " " + x.FilterText), " AND ");
            }
        }

        private ChangeSetItemType _itemType;

        public ChangeSetItemType ItemType
        {
            get { return _itemType; }
            set 
            { 
                _itemType = value;
                NotifyChanged("ItemType");
                _changeset.NotifyChangedItems();
                _changeset.Modify();
            }
        }

        private bool _deleteReferencesCascade;

        public bool DeleteReferencesCascade
        {
            get { return _deleteReferencesCascade; }
            set 
            {
                // The flag stays true only when the cascade_operations licence feature is present;
                // otherwise even a true read from a file is stored as false. UpdateReferences and
                // DisableReferencedForeignKeys follow the same rule.
                _deleteReferencesCascade = (value && Licensing.HasFeature("cascade_operations"));
                NotifyChanged("DeleteReferencesCascade"); 
                _changeset.Modify();
            }
        }

        private bool _updateReferences;

        public bool UpdateReferences
        {
            get { return _updateReferences; }
            set
            {
                _updateReferences = value && Licensing.HasFeature("cascade_operations");
                NotifyChanged("UpdateReferences");
                _changeset.Modify();
            }
        }

        private bool _disableReferencedForeignKeys;

        public bool DisableReferencedForeignKeys
        {
            get { return _disableReferencedForeignKeys; }
            set
            {
                _disableReferencedForeignKeys = value && Licensing.HasFeature("cascade_operations");
                NotifyChanged("DisableReferencedForeignKeys");
                _changeset.Modify();
            }
        }

        /// <summary>
        /// The editor must be supplied here, because every setter reaches it through _changeset.
        /// </summary>
        public ChangeSetEditorItemModel(ChangeSetEditorViewModel changeset)
        {
            this._changeset = changeset;
            Conditions = new ObservableCollection<ChangeSetConditionModel>();
            Values = new ObservableCollection<ChangeSetEditorValueModel>();
            AddConditionCommand = new RelayCommand((p) => AddCondition());
            AddValueCommand = new RelayCommand((p) => AddValue());
        }

        private static ChangeSetConditionModel LoadCondition(ChangeSetEditorItemModel item, ChangeSetCondition condition)
        {
            var res = new ChangeSetConditionModel(item);
            res.LoadFromDbShell(condition);
            return res;
        }

        private static ChangeSetEditorValueModel LoadValue(ChangeSetEditorItemModel item, ChangeSetValue value)
        {
            var res = new ChangeSetEditorValueModel(item);
            res.LoadFromDbShell(value);
            return res;
        }



        /// <summary>
        /// ItemType is set before TableName, and both go through their setters, so building an item
        /// already calls Modify on the editor. A missing target table becomes an empty name.
        /// </summary>
        public static ChangeSetEditorItemModel LoadItem(ChangeSetEditorViewModel changeset, ChangeSetInsertItem ins)
        {
            var item = new ChangeSetEditorItemModel(changeset);
            item.ItemType = ChangeSetItemType.Insert;
            item.TableName = ins.TargetTable != null ? ins.TargetTable.ToString() : "";
            // ToList materialises all value models before any is added; each model is bound to
            // this item.
            ins.Values.Select(x => LoadValue(item, x)).ToList().ForEach(x => item.Values.Add(x));
            return item;
        }

        public static ChangeSetEditorItemModel LoadItem(ChangeSetEditorViewModel changeset, ChangeSetUpdateItem upd)
        {
            var item = new ChangeSetEditorItemModel(changeset);
            item.ItemType = ChangeSetItemType.Update;
            item.TableName = upd.TargetTable != null ? upd.TargetTable.ToString() : "";
            // These pass through the licence-checked setters, so they may load as false.
            item.DisableReferencedForeignKeys = upd.DisableReferencedForeignKeys;
            item.UpdateReferences = upd.UpdateReferences;
            upd.Values.Select(x => LoadValue(item, x)).ToList().ForEach(x => item.Values.Add(x));
            upd.Conditions.Select(x => LoadCondition(item, x)).ToList().ForEach(x => item.Conditions.Add(x));
            return item;
        }

        public static ChangeSetEditorItemModel LoadItem(ChangeSetEditorViewModel changeset, ChangeSetDeleteItem del)
        {
            var item = new ChangeSetEditorItemModel(changeset);
            item.ItemType = ChangeSetItemType.Delete;
            item.TableName = del.TargetTable != null ? del.TargetTable.ToString() : "";
            item.DeleteReferencesCascade = del.DeleteReferencesCascade;
            del.Conditions.Select(x => LoadCondition(item, x)).ToList().ForEach(x => item.Conditions.Add(x));
            return item;
        }

        private void AddValue()
        {
            Values.Add(new ChangeSetEditorValueModel(this));
            _changeset.Modify();
        }

        private void AddCondition()
        {
            Conditions.Add(new ChangeSetConditionModel(this));
            _changeset.Modify();
        }

        /// <summary>
        /// Returns null for any ItemType other than insert, update or delete. An insert saves no
        /// conditions and a delete saves no values, even if the lists hold entries.
        /// </summary>
        public ChangeSetItem GetDbShellObject()
        {
            switch (ItemType)
            {
                case ChangeSetItemType.Insert:
                    return new ChangeSetInsertItem()
                    {
                        Values = GetDbShellValues(),
                        TargetTable = this.GetTargetTable(),
                    };
                case ChangeSetItemType.Update:
                    return new ChangeSetUpdateItem()
                    {
                        Values = GetDbShellValues(),
                        Conditions = GetDbShellConditions(),
                        TargetTable = this.GetTargetTable(),
                        UpdateReferences = this.UpdateReferences,
                        DisableReferencedForeignKeys = this.DisableReferencedForeignKeys,
                    };
                case ChangeSetItemType.Delete:
                    return new ChangeSetDeleteItem()
                    {
                        Conditions = GetDbShellConditions(),
                        TargetTable = this.GetTargetTable(),
                        DeleteReferencesCascade = this.DeleteReferencesCascade,
                    };
                default:
                    return null;
            }
        }

        private List<ChangeSetCondition> GetDbShellConditions()
        {
            return Conditions.Select(x => x.GetDbShellObject()).ToList();
        }

        private List<ChangeSetValue> GetDbShellValues()
        {
            return Values.Select(x => x.GetDbShellObject()).ToList();
        }

        private NameWithSchema GetTargetTable()
        {
            // A dotted name such as "dbo.Orders" is parsed into schema and name; otherwise the
            // whole text becomes the name. An empty name still gives an object, not null.
            if (TableName == null)
                return null;
            if (TableName.Contains("."))
                return NameWithSchema.Parse(TableName);
            return new NameWithSchema(TableName);
        }

        [PopupMenu("Remove", ImageName = "/Images/removesmall.png")]
        public void RemoveItem()
        {
            // Removes this item from the editor's list, then refreshes the list and marks the
            // change set modified.
            _changeset.Items.Remove(this);
            this._changeset.NotifyChangedItems();
            _changeset.Modify();
        }

        [PopupMenuVisible("Delete related rows")]
        public bool AddDeleteReferencedVisible()
        {
            return ItemType == ChangeSetItemType.Delete;
        }

        [PopupMenuEnabled("Delete related rows")]
        public bool AddDeleteReferencedEnabled()
        {
            // Enabled only when the table is known and GetReferences yields at least one
            // reference.
            var ti = FindTableInfo();
            return ti != null && ti.GetReferences().Any();
        }

        [PopupMenu("Delete related rows")]
        public void AddDeleteReferenced()
        {
            // The cast expects a delete item, which matches the menu being visible only when
            // ItemType is Delete.
            var dbobj = (ChangeSetDeleteItem) this.GetDbShellObject();
            var docs = dbobj.GenerateCascadeDeletions(this._changeset.DatabaseStructure);

            // Generated deletions are inserted at this item's index, so they come before the
            // delete that targets this table.
            var curin = this._changeset.Items.IndexOf(this);
            this._changeset.Items.InsertRange(curin, docs.Select(x => ChangeSetEditorItemModel.LoadItem(this._changeset, x)));

            this._changeset.NotifyChangedItems();
            _changeset.Modify();
        }

        [PopupMenuVisible("Update relations")]
        public bool UpdateRelationsVisible()
        {
            return ItemType == ChangeSetItemType.Update;
        }

        [PopupMenuEnabled("Update relations")]
        public bool UpdateRelationsEnabled()
        {
            var dbobj = this.GetDbShellObject() as ChangeSetUpdateItem;
            if (dbobj == null)
                return false;
            // Enabled only for an update item for which IsUpdatingPk reports true against the
            // database structure.
            return dbobj.IsUpdatingPk(this._changeset.DatabaseStructure);
        }

        [PopupMenu("Update relations")]
        public void UpdateRelations()
        {
            // The cast expects an update item, which matches the menu being visible only when
            // ItemType is Update.
            var dbobj = (ChangeSetUpdateItem)this.GetDbShellObject();
            var docs = dbobj.GenerateCascadeUpdates(this._changeset.DatabaseStructure);

            var curin = this._changeset.Items.IndexOf(this);
            // The generated key updates go in right after this item, once the new key exists.
            this._changeset.Items.InsertRange(curin + 1, docs.Select(x => ChangeSetEditorItemModel.LoadItem(this._changeset, x)));

            this._changeset.NotifyChangedItems();
            _changeset.Modify();
        }

    }
}
