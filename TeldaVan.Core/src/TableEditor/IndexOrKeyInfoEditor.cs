/*
 * Holds one index, unique constraint or primary key during table editing. Its state is an ordered
 * list of column editors with descending and included flags, plus the object kind, uniqueness and
 * index type. The UI fills SelectedColumns with names to add and SelectedKeyColumns with column
 * editors to act on; the bound commands read those two lists. Each change to Columns links new
 * editors back to this editor, refreshes ColumnsText and AvailableColumnNames, tells the table
 * editor when a primary key changed, and marks it modified. GenerateConstraintFor builds a
 * ColumnsConstraintInfo for a target table from this state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DbShell.Driver.Common.Structure;
using System.Windows.Input;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using System.Windows;

namespace TeldaVan.Core.TableEditor
{
    public class IndexOrKeyInfoEditor : ConstraintInfoEditor
    {
        ColumnsConstraintInfo _source;
        public ICommand AddColumnCommand { get; private set; }
        public ICommand RemoveColumnCommand { get; private set; }
		public ICommand AscCommand { get; private set; }
		public ICommand DescCommand { get; private set; }
		public ICommand IncCommand { get; private set; }

		public ICommand MoveUpCommand { get; private set; }
		public ICommand MoveDownCommand { get; private set; }

        public IndexOrKeyInfoEditor()
        {
            SelectedColumns = new List<string>();
            Columns = new ObservableCollection<IndexOrKeyColumnEditor>();
            Columns.CollectionChanged += Columns_CollectionChanged;
            AddColumnCommand = new RelayCommand(p => AddColumn());
            RemoveColumnCommand = new RelayCommand(p => RemoveColumn());
			// The second lambda decides whether a command can run. Sort-order and include toggles
			// apply only to indexes. Asc is offered only when some selected column is descending,
			// and Desc only when some is ascending.
			AscCommand = new RelayCommand(p => SetDesc(false), p => ObjectType == DatabaseObjectType.Index
				&& SelectedKeyColumns.Any(x => x._desc));
			DescCommand = new RelayCommand(p => SetDesc(true), p => ObjectType == DatabaseObjectType.Index
				&& SelectedKeyColumns.Any(x => !x._desc));
			IncCommand = new RelayCommand(p => ToggleInc(), p => ObjectType == DatabaseObjectType.Index
				&& SelectedKeyColumns.Count > 0);

			// These conditions keep MoveColumn in range. For example, with three columns and the
			// selection at position 2, MoveDown is disabled because 2 is not less than 2.
			MoveUpCommand = new RelayCommand(p => MoveColumn(-1), p => SelectedKeyColumns.Count == 1
				&& Columns.IndexOf(SelectedKeyColumns[0]) > 0);
			MoveDownCommand = new RelayCommand(p => MoveColumn(1), p => SelectedKeyColumns.Count == 1
				&& Columns.IndexOf(SelectedKeyColumns[0]) < Columns.Count - 1);
        }

		/// <summary>
		/// This relies on the command's guard: exactly one column is selected and d keeps the new
		/// position inside Columns.
		/// </summary>
		private void MoveColumn(int d)
		{
			var col = this.SelectedKeyColumns[0];
			var index = Columns.IndexOf(col);
			Columns.Exchange(index, index + d);
		}

        public IndexOrKeyInfoEditor(TableEditorViewModel editor, ColumnsConstraintInfo source)
            : this()
        {
            TableEditor = editor;
            _source = source;
            // The fields are set directly instead of through ObjectType, IsUnique and IndexType,
            // so loading raises no notifications and does not call WantName.
            _objectType = _source.ObjectType;
            var indexInfo = _source as IndexInfo;
            if (indexInfo != null)
            {
                _isUnique = indexInfo.IsUnique;
				_indexType = indexInfo.IndexType;
            }

            foreach (var info in source.Columns)
            {
                Columns.Add(new IndexOrKeyColumnEditor(editor, info));
            }

            SetOriginalName(_source.ConstraintName);
        }

        protected override void AfterSetTableEditor()
        {
            foreach (var col in Columns)
            {
                col.TableEditor = TableEditor;
            }
        }

		void ToggleInc()
		{
			// Each selected column is flipped on its own, so a mixed selection stays mixed with
			// every flag inverted.
			foreach (var x in SelectedKeyColumns)
			{
				x._include = !x._include;
				x.NotifyChanged("ColumnText");
				x.NotifyChanged("IsIncluded");
				NotifyChanged("IsCurrentColumnIncluded");
			}
		}

		void SetDesc(bool isDesc)
		{
			foreach (var x in SelectedKeyColumns)
			{
				x._desc = isDesc;
				x.NotifyChanged("ColumnText");
			}
		}

        public bool IsCurrentColumnIncluded
        {
            get
            {
                // True when any selected column is included.
                return SelectedKeyColumns.Any(x => x.IsIncluded);
            }
            set
            {
            }
        }

        void RemoveColumn()
        {
			// The loop runs over the separate selection list, so removing from Columns does not
			// disturb it.
			foreach (var x in SelectedKeyColumns)
			{
				Columns.Remove(x);
			}
        }

        void AddColumn()
        {
            foreach (var col in SelectedColumns)
            {
                var item = new IndexOrKeyColumnEditor();
                // First throws if no table-editor column has exactly this name (case-sensitive).
                // KeyEditor and TableEditor are filled in by Columns_CollectionChanged when the
                // item is added.
                item._column = TableEditor.Columns.First(x => x.Name == col);
                Columns.Add(item);
            }
        }

        public ObservableCollection<IndexOrKeyColumnEditor> Columns { get; private set; }
        public List<string> AvailableColumnNames
        {
            get
            {
                // Table columns that the key does not use yet. For example, columns A, B and C
                // with B in the key give [A, C].
                return TableEditor.ColumnNames.Where(x => Columns.All(y => y.Column != x)).ToList();
            }
        }

        public string ColumnsText
        {
            get
            {
                return Columns.Select(x => x.Column).CreateDelimitedText(",");
            }
        }

        DatabaseObjectType _objectType;
        public DatabaseObjectType ObjectType
        {
            set
            {
                // Unlike IsUnique and IndexType, this setter has no equality check, so setting the
                // same kind still notifies and calls WantName.
                _objectType = value;
                NotifyChanged("ObjectType");
                NotifyChanged("IsIndex");
                WantName();
            }
            get
            {
                return _objectType;
            }
        }

        bool _isUnique;
        public bool IsUnique
        {
            get
            {
                return _isUnique;
            }
            set
            {
                if (_isUnique == value)
                    return;
                _isUnique = value;
                NotifyChanged("IsUnique");
            }
        }

		DbIndexType _indexType;
		public DbIndexType IndexType
		{
			get
			{
				return _indexType;
			}
			set
			{
				if (_indexType == value)
					return;
				_indexType = value;
				NotifyChanged("IndexType");
			}
		}

        public bool IsIndex
        {
            get
            {
                return ObjectType == DatabaseObjectType.Index;
            }
        }

        void Columns_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (IndexOrKeyColumnEditor editor in e.NewItems)
                {
                    editor.KeyEditor = this;
                    editor.TableEditor = TableEditor;
                }
            }
            NotifyChanged("ColumnsText");
            NotifyChanged("AvailableColumnNames");
            // Primary-key changes are also reported to the table editor so it can refresh whatever
            // depends on the key.
            if (ObjectType == DatabaseObjectType.Pk && TableEditor != null)
                TableEditor.NotifyChangedPk();
            WantName();
            if (TableEditor != null)
                TableEditor.Modify();
        }

        public ColumnsConstraintInfo GenerateConstraintFor(TableInfo table)
        {
            WantName();
            ColumnsConstraintInfo ret;
            // When a source exists, its clone decides the kind of object. ObjectType picks the
            // type only for a new constraint, and any other kind throws.
            if (_source != null)
            {
                ret = (ColumnsConstraintInfo)_source.CloneConstraint(table);
            }
            else
            {
                if (ObjectType == DatabaseObjectType.Index)
                    ret = new IndexInfo(table);
                else if (ObjectType == DatabaseObjectType.Unique)
                    ret = new UniqueInfo(table);
                else if (ObjectType == DatabaseObjectType.Pk)
                    ret = new PrimaryKeyInfo(table);
                else
                    throw new Exception("DBSH-00145 Internal error - " + ObjectType);
            }

            ret.Columns.Clear();
            ret.ConstraintName = _name;
            foreach (var editor in Columns)
            {
                ret.Columns.Add(new ColumnReference()
                {
					RefColumn = editor._column._lastGeneratedColumn,
					IsDescending = editor._desc,
					IsIncluded = editor._include,
				});
            }
            var index = ret as IndexInfo;
            // Uniqueness and index type exist only on IndexInfo, so unique constraints and primary
            // keys ignore them.
            if (index != null)
			{
                index.IndexType = IndexType;
                index.IsUnique = IsUnique;
            }
            return ret;
        }

        public List<string> SelectedColumns { get; set; }

		List<IndexOrKeyColumnEditor> _selectedKeyColumns = new List<IndexOrKeyColumnEditor>();
		public List<IndexOrKeyColumnEditor> SelectedKeyColumns
		{
			get
			{
				return _selectedKeyColumns;
			}
			set
			{
				// The list is replaced rather than changed in place, and only this replacement
				// raises the IsCurrentColumnIncluded notification.
				_selectedKeyColumns = value;
				NotifyChanged("IsCurrentColumnIncluded");
			}
		}

        protected override string GenerateName()
        {
            return DbObjectNameTool.ConstraintName(ObjectType, TableName,
                Columns.Select(x => x.Column));
        }

    }
}
