/*
 * Holds one foreign key while a table is being edited: the referenced table, its local and
 * referenced column pairs, and the on-delete and on-update actions. The constructor that takes a
 * source copies an existing key into this editable state. Every change to Columns goes through
 * Columns_CollectionChanged, which links new column editors to this editor and the table editor,
 * refreshes bound properties and marks the table editor modified. GenerateFkFor turns the edited
 * state back into a ForeignKeyInfo for a target table. It takes the local columns from what the
 * table editor's column editors last generated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.TableEditor
{
	public class ForeignKeyInfoInfoEditor : ConstraintInfoEditor
	{
		ForeignKeyInfo _source;
		NameWithSchema _refTable;
		public ObservableCollection<ForeignKeyColumnEditor> Columns { get; private set; }
		public ICommand AddFkColumnCommand { get; private set; }
		public ForeignKeyInfoInfoEditor()
		{
			Columns = new ObservableCollection<ForeignKeyColumnEditor>();
			// Subscribing before any column is added means the source's columns and later
			// additions are all linked the same way.
			Columns.CollectionChanged += Columns_CollectionChanged;
			AddFkColumnCommand = new RelayCommand(p => AddFkColumn());
		}

		public ForeignKeyInfoInfoEditor(TableEditorViewModel editor, ForeignKeyInfo source)
			: this()
		{
			TableEditor = editor;
			_source = source;
			_onDelete = _source.OnDeleteAction;
			_onUpdate = _source.OnUpdateAction;
			_refTable = _source.RefTableFullName;
			// Columns[i] is paired with RefColumns[i], so the source must have at least as many
			// referenced columns as local ones. With TableEditor already set, each Add here also
			// calls Modify.
			for (int i = 0; i < _source.Columns.Count; i++)
			{
				var fk = new ForeignKeyColumnEditor();
				fk.Column = _source.Columns[i].RefColumnName;
				fk.RefColumn = _source.RefColumns[i].RefColumnName;
				Columns.Add(fk);
			}
            SetOriginalName(_source.ConstraintName);
		}

		void AddFkColumn()
		{
			var c = new ForeignKeyColumnEditor();
			Columns.Add(c);
		}

		void Columns_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Only Add and Replace carry NewItems; Clear raises Reset, where NewItems is null, so
			// that case skips the loop.
			if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add
				|| e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
			{
				foreach (ForeignKeyColumnEditor editor in e.NewItems)
				{
					editor.FkInfoEditor = this;
					editor.TableEditor = TableEditor;
				}
			}
			NotifyChangedAll();
            WantName();
			if (TableEditor != null)
				TableEditor.Modify();
		}

		ForeignKeyAction _onDelete = ForeignKeyAction.NONE;
		public ForeignKeyAction OnDelete
		{
			set
			{
				_onDelete = value;
				NotifyChangedAll();
			}
			get
			{
				return _onDelete;
			}
		}
		ForeignKeyAction _onUpdate = ForeignKeyAction.NONE;
		public ForeignKeyAction OnUpdate
		{
			set
			{
				_onUpdate = value;
				NotifyChangedAll();
			}
			get
			{
				return _onUpdate;
			}
		}

		public string RefTableText
		{
			get
			{
				if (_refTable == null)
					return null;
				return _refTable.ToString();
			}
			set
			{
				// When the parsed table is found and has a primary key, the column list is
				// replaced by one pair per key column, named the same on both sides. For example,
				// a table whose key is (Id) gives the single pair Id→Id. If the table is not
				// found, the existing pairs are kept.
				_refTable = NameWithSchema.Parse(value);

				var refTableInfo = RefTableInfo;
				if (refTableInfo != null && refTableInfo.PrimaryKey != null)
				{
					Columns.Clear();
					foreach (var info in refTableInfo.PrimaryKey.Columns)
					{
						var fk = new ForeignKeyColumnEditor();
						fk.Column = info.RefColumnName;
						fk.RefColumn = info.RefColumnName;
						Columns.Add(fk);
					}
				}


				NotifyChangedAll();
			}
		}

		void NotifyChangedAll()
		{
			NotifyChanged("RefTableText");
            NotifyChanged("ColumnsText");
            NotifyChanged("RefColumnsText");
            NotifyChanged("RefColumnNames");
			NotifyChanged("OnUpdate");
			NotifyChanged("OnDelete");
		}

		public TableInfo RefTableInfo
		{
			get
			{
				// Null when there is no table editor, no related structure, or no table of that
				// name.
				return TableEditor?.RelatedStructure?.FindTable(_refTable);
			}
		}

		public string ColumnsText
		{
			get
			{
				return Columns.Select(x => x.Column).CreateDelimitedText(",");
			}
		}

        public string RefColumnsText
        {
            get
            {
                return Columns.Select(x => x.RefColumn).CreateDelimitedText(",");
            }
        }

        public List<string> RefColumnNames
        {
            get
            {
                var ti = RefTableInfo;
                if (ti != null)
                    return ti.Columns.Select(x => x.Name).ToList();
                return null;
            }
        }

		/// <summary>
		/// Column editors added before TableEditor was set, for example through the parameterless
		/// constructor, get it here.
		/// </summary>
		protected override void AfterSetTableEditor()
		{
			foreach (var col in Columns)
			{
				col.TableEditor = TableEditor;
			}
		}

		public ForeignKeyInfo GenerateFkFor(TableInfo table)
		{
            WantName();
			ForeignKeyInfo ret;
			if (_source != null)
				ret = _source.CloneForeignKey(table);
			else
				ret = new ForeignKeyInfo(table);
			ret.ConstraintName = this.Name;
			ret.OnDeleteAction = OnDelete;
			ret.OnUpdateAction = OnUpdate;
			// The referenced table is looked up in, or added to, the target table's own database,
			// so the result points into that structure rather than into RelatedStructure.
			ret.RefTable = table.OwnerDatabase.FindOrCreateTable(_refTable);
			ret.Columns.Clear();
			ret.RefColumns.Clear();
			// TableEditor must be set here. A pair whose local name matches no table-editor column
			// (case-insensitive) is skipped on both sides, which keeps Columns and RefColumns the
			// same length. For example, pairs (CustId→Id) and (Gone→X) give one pair when only
			// CustId exists.
			foreach (var col in Columns)
			{
				var colInfo = TableEditor.Columns.FirstOrDefault(x => String.Compare(x.Name, col.Column, StringComparison.OrdinalIgnoreCase) == 0);
				if (colInfo != null)
				{
					// The referenced column is looked up in RefTableInfo; when it is not found there (e.g. a
					// new table), a column of that name is made in the referenced table.
					var refInfo = RefTableInfo?.Columns.FirstOrDefault(x => String.Compare(x.Name, col.RefColumn, StringComparison.OrdinalIgnoreCase) == 0);
					var refCol = ret.RefTable.FindOrCreateColumn(refInfo ?? new ColumnInfo(ret.RefTable) { Name = col.RefColumn });
					ret.Columns.Add(new ColumnReference()
					{
						RefColumn = colInfo._lastGeneratedColumn,
					});
					ret.RefColumns.Add(new ColumnReference()
					{
						RefColumn = refCol,
					});
				}
			}
			return ret;
		}

		protected override string GenerateName()
		{
			// With no table editor, no name can be built and an empty string is returned. Pairs
			// without a local column are left out of the name.
			if (TableEditor == null)
				return "";

			return DbObjectNameTool.FkName(TableEditor.TableName, Columns.Where(x => x.Column != null)
				.Select(x => x.Column));
		}
	}
}
