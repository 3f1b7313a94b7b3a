/*
 * Backs a grid's column chooser with two linked views: a tree of available columns and an ordered
 * list of active column paths. A column that references another table can be expanded into that
 * table's columns. Setting IsActive on a tree item goes through SetActive. When activating,
 * SetActive inserts a new active entry after the nearest active predecessor in the tree. When
 * deactivating, it removes the matching entry. In both cases it then raises IsActive on the
 * affected tree item. Active and available items are matched only by comparing
 * StructuredIdentifier paths, and GetLayout turns the active list back into path strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.GridView
{
    public class ChooseColumnsViewModel : ViewModelBase
    {
        /// <summary>
        /// The available roots are built first because each ActiveColumnItem resolves its tree item
        /// in its own constructor through FindAvailableColumn. If the loops were swapped, every
        /// AvailableColumn would be null.
        /// </summary>
        public ChooseColumnsViewModel(List<AvailableColumnDefinition> availableColumns, List<string> activeColumns)
        {
            AvailableColumns = new List<AvailableColumnItem>();
            foreach (var col in availableColumns)
            {
                this.AvailableColumns.Add(new AvailableColumnItem(col, null, this));
            }
            ActiveColumns = new ObservableCollection<ActiveColumnItem>();
            foreach (var colpath in activeColumns)
            {
                ActiveColumns.Add(new ActiveColumnItem(StructuredIdentifier.Parse(colpath), this));
            }
        }

        public List<AvailableColumnItem> AvailableColumns { get; set; }

        public ObservableCollection<ActiveColumnItem> ActiveColumns { get; private set; }

        /// <summary>
        /// Entry in the active list. Its tree item is looked up once, at construction. It stays
        /// null when the path matches no available column, and Table then returns an empty string.
        /// </summary>
        public class ActiveColumnItem
        {
            private StructuredIdentifier _path;
            private ChooseColumnsViewModel _model;
            private AvailableColumnItem _availableColumn;

            public ActiveColumnItem(StructuredIdentifier path, ChooseColumnsViewModel model)
            {
                _path = path;
                _model = model;

                _availableColumn = _model.FindAvailableColumn(_path);
            }
            public StructuredIdentifier Path
            {
                get
                {
                    return _path;
                }
            }

            public string Table
            {
                get
                {
                    // Each link in the chain may be null, for example for a path that is not in
                    // the tree or a definition without a source column.
                    if (_availableColumn != null && _availableColumn.Column != null && _availableColumn.Column.OwnerTable != null)
                    {
                        return "" + _availableColumn.Column.OwnerTable;
                    }
                    return "";
                }

            }
            public AvailableColumnItem AvailableColumn
            {
                get
                {
                    return _availableColumn;
                }
            }
        }

        /// <summary>
        /// Node of the available tree. A root's path is just its name, while a child's path is its
        /// parent's path with its own name appended. So a child Name under root Customer extends
        /// Customer's path by Name.
        /// </summary>
        public class AvailableColumnItem : ViewModelBase
        {
            private AvailableColumnDefinition _column;
            private ChooseColumnsViewModel _model;
            private AvailableColumnItem _parent;
            private StructuredIdentifier _path;
            private List<AvailableColumnItem> _items;
            public AvailableColumnItem(AvailableColumnDefinition column, AvailableColumnItem parent, ChooseColumnsViewModel model)
            {
                _column = column;
                _model = model;
                _parent = parent;
                if (_parent != null)
                {
                    _path = _parent._path / column.Name;
                }
                else
                {
                    _path = new StructuredIdentifier(column.Name);
                }
            }

            public string Name
            {
                get
                {
                    return _column.Name;
                }
            }

            /// <summary>
            /// Holds no state of its own: the getter asks the model whether this path is in the
            /// active list, and the setter adds or removes the active entry.
            /// </summary>
            public bool IsActive
            {
                get
                {
                    return _model.IsActive(_path);
                }
                set
                {
                    _model.SetActive(_path, value);
                }
            }

            public ColumnInfo Column
            {
                get
                {
                    return _column.Source;
                }
            }

            public StructuredIdentifier Path
            {
                get
                {
                    return _path;
                }
            }

            /// <summary>
            /// Children are created on first access from the table in the project that this column
            /// references. A column that references no table gets an empty list, and that empty
            /// list stays cached. The inner Items call returns the list already assigned to the
            /// field, so it does not recurse.
            /// </summary>
            public List<AvailableColumnItem> Items
            {
                get
                {
                    if (_items == null)
                    {
                        _items = new List<AvailableColumnItem>();


                        var tbl = DatabaseProject.Instance.FindTableReferencedBy(_column.Source);
                        if (tbl != null)
                        {
                            foreach (var col in tbl.Columns)
                            {
                                this.Items.Add(new AvailableColumnItem(new AvailableColumnDefinition { Name = col.Name, Source = col },
                                    this, _model));
                            }
                        }
                    }
                    return _items;
                }
            }
            /// <summary>
            /// Returns the item before this one among its parent's children, or among the model's
            /// root columns for a root item. The first item in either list yields null.
            /// </summary>
            public AvailableColumnItem PreviousSibling
            {
                get
                {
                    if (_parent != null)
                    {
                        var idx = _parent.Items.IndexOf(this);
                        if (idx > 0)
                        {
                            return _parent.Items[idx - 1];
                        }
                        else return null;
                    }
                    var idx2 = _model.AvailableColumns.IndexOf(this);
                    if (idx2 > 0)
                    {
                        return _model.AvailableColumns[idx2 - 1];
                    }
                    return null;
                }
            }
            public AvailableColumnItem Parent
            {
                get
                {
                    return _parent;
                }
            }
        }

        bool _disableAutomaticJoins;
        public bool DisableAutomaticJoins
        {
            get
            {
                return _disableAutomaticJoins;
            }
            set
            {
                _disableAutomaticJoins = value;
                this.NotifyChanged("DisableAutomaticJoins");
            }
        }

        /// <summary>
        /// Walks down from the roots one name at a time, matching by Name. It returns null for an
        /// empty path or as soon as a segment has no match. For path A/B it finds root A, then
        /// looks for B in A.Items, which loads A's children if they are not loaded yet.
        /// </summary>
        public AvailableColumnItem FindAvailableColumn(StructuredIdentifier path)
        {
            if (path.IsEmpty)
            {
                return null;
            }

            AvailableColumnItem currentColumn = null;
            currentColumn = this.AvailableColumns.FirstOrDefault(c => c.Name == path.First);
            foreach (var item in path.WithoutFirst.NameItems)
            {
                if (currentColumn == null)
                {
                    return null;
                }
                currentColumn = currentColumn.Items.FirstOrDefault(c => c.Name == item);
            }
            return currentColumn;
        }

        /// <summary>
        /// Places the new entry right after the active entry of the nearest active item before it
        /// in the tree. If there is no such item, or its entry is last in the list, the entry is
        /// appended, and in the last-entry case appending puts it in the same place.
        /// </summary>
        public ActiveColumnItem AddColumn(StructuredIdentifier path)
        {
            var added = false;
            var cd = new ActiveColumnItem(path, this);
            if (cd.AvailableColumn != null)
            {
                var sibling = FindActiveColumnBefore(cd.AvailableColumn);
                if (sibling != null)
                {
                    var pp = ActiveColumns.IndexOfIf(c => c.Path == sibling.Path);
                    if (pp < ActiveColumns.Count - 1 && pp >= 0)
                    {
                        ActiveColumns.Insert(pp + 1, cd);
                        added = true;
                    }
                }
            }
            if (!added)
            {
                ActiveColumns.Add(cd);
            }

            return cd;
        }

        public void SetActive(StructuredIdentifier path, bool value)
        {
            // Returning early when the state already matches prevents duplicate active entries and
            // needless notifications.
            if (this.IsActive(path) == value)
                return;

            ActiveColumnItem cd;

            if (value)
            {
                cd = AddColumn(path);
            }
            else
            {
                cd = RemoveColumn(path);
            }
            // The entry carries the resolved tree item, so that item re-reads IsActive. Entries
            // whose path is not in the tree raise nothing.
            if (cd != null && cd.AvailableColumn != null)
                cd.AvailableColumn.NotifyChanged("IsActive");
        }

        public ActiveColumnItem RemoveColumn(StructuredIdentifier path)
        {
            var found = this.ActiveColumns.FirstOrDefault(c => c.Path == path);
            if (found != null)
            {
                ActiveColumns.Remove(found);
            }

            return found;
        }

        /// <summary>
        /// Checks the given item first, then steps back through previous siblings, climbing to the
        /// parent after the first sibling. For an inactive third child whose first sibling alone is
        /// active, it checks the second sibling, then the first, and returns the first sibling's
        /// entry. It returns null once it passes the first root.
        /// </summary>
        private ActiveColumnItem FindActiveColumnBefore(AvailableColumnItem column)
        {
            while (column != null && !column.IsActive)
            {
                column = column.PreviousSibling ?? column.Parent;
            }
            if (column != null)
            {
                return ActiveColumns.FirstOrDefault(c => c.Path == column.Path);
            }
            return null;
        }

        public bool IsActive(StructuredIdentifier path)
        {
            return ActiveColumns.Any(c => c.Path == path);
        }

        /// <summary>
        /// Swaps the column with the entry dPos places away rather than shifting the entries in
        /// between. With index 2 and dPos -1, entries 2 and 1 trade places. A target out of range,
        /// or a column that is not in the list, leaves the list unchanged.
        /// </summary>
        public void Move(ActiveColumnItem column, int dPos)
        {
            var idx = this.ActiveColumns.IndexOf(column);
            if (idx >= 0 && (idx + dPos) >= 0 && (idx + dPos) < this.ActiveColumns.Count)
            {
                this.ActiveColumns.Exchange(idx, idx + dPos);
            }
        }

        public List<string> GetLayout()
        {
            return this.ActiveColumns.Select(c => c.Path.ToString()).ToList();
        }

        public bool IsAvailable(StructuredIdentifier path)
        {
            return FindAvailableColumn(path) != null;
        }

        public bool IsAvailableString(string path)
        {
            return FindAvailableColumn(StructuredIdentifier.Parse(path)) != null;
        }

        /// <summary>
        /// Old entries are copied into a set before the list is cleared. Their tree items are
        /// notified after clearing, so they read IsActive as false. Then each root column is added
        /// in tree order, and nested columns are not re-added.
        /// </summary>
        public void Reset()
        {
            var old = new HashSet<ChooseColumnsViewModel.ActiveColumnItem>();
            foreach (var col in this.ActiveColumns)
            {
                old.Add(col);
            }
            this.ActiveColumns.Clear();
            foreach (var col in old)
            {
                if (col.AvailableColumn != null)
                    col.AvailableColumn.NotifyChanged("IsActive");
            }
            foreach (var col in this.AvailableColumns)
            {
                var av = new ChooseColumnsViewModel.ActiveColumnItem(col.Path, this);
                this.ActiveColumns.Add(av);
                col.NotifyChanged("IsActive");
            }
        }

        public void SortColumns()
        {
            // The collection is copied, sorted by path, then cleared and refilled, because the
            // ObservableCollection itself is not sorted in place.
            var tmp = new List<ActiveColumnItem>(this.ActiveColumns);
            tmp.SortByKey(c => c.Path);
            this.ActiveColumns.Clear();
            foreach (var col in tmp)
                ActiveColumns.Add(col);
        }
    }
}
