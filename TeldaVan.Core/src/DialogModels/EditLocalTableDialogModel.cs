/*
 * Backs a dialog that defines or edits a local table as an ordered list of column rows. Each row
 * pairs a new name with an optional old name; rows that have an old name count as copied from the
 * existing table and are exposed as parallel lists of old and new names. The commands add, delete
 * and reorder rows relative to SelectedColumn, and GetTableInfo turns the rows into a table
 * definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using TeldaVan.Core.Utility;
using System.Windows.Input;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.DialogModels
{
    /// <summary>
    /// One row of the column list; a blank OldName marks a new column, and a filled one names the
    /// column it is copied from.
    /// </summary>
    public class EditLocalTableColumn : ViewModelBase
    {
        private string _newName;
        private string _oldName;

        public string NewName { get { return _newName; } set { _newName = value; NotifyChanged("NewName"); } }
        public string OldName { get { return _oldName; } set { _oldName = value; NotifyChanged("OldName"); } }

    }

    public class EditLocalTableDialogModel : ViewModelBase
    {
        public ObservableCollection<EditLocalTableColumn> Columns { get; private set; } = new ObservableCollection<EditLocalTableColumn>();

        public List<string> OldColumnNames { get; set; } = new List<string>();

        public EditLocalTableDialogModel()
        {
            AddColumnCommand = new RelayCommand(p =>
            {
                Columns.Add(new EditLocalTableColumn());
            });
            DeleteColumnCommand = new RelayCommand(p =>
            {
                Columns.Remove(SelectedColumn);
            }, p => SelectedColumn != null);
            // The CanExecute guards keep the target index inside the list: moving up needs an
            // index of at least 1, and moving down needs an index below Count - 1.
            MoveUpColumnCommand = new RelayCommand(p =>
            {
                MoveColumn(-1);
            }, p => SelectedColumn != null && Columns.IndexOf(SelectedColumn) >= 1);
            MoveDownColumnCommand = new RelayCommand(p =>
            {
                MoveColumn(1);
            }, p => SelectedColumn != null && Columns.IndexOf(SelectedColumn) < Columns.Count - 1);

        }

        /// <summary>
        /// Swaps the selected row with its neighbour d places away, then assigns the selection
        /// again, which also raises its change notifications.
        /// </summary>
        void MoveColumn(int d)
        {
            var c = SelectedColumn;
            var i = Columns.IndexOf(c);
            Columns.Exchange(i, i + d);
            SelectedColumn = c;
        }

        public ICommand AddColumnCommand { get; private set; }
        public ICommand MoveUpColumnCommand { get; private set; }
        public ICommand MoveDownColumnCommand { get; private set; }
        public ICommand DeleteColumnCommand { get; private set; }

        private EditLocalTableColumn _selectedColumn;

        private string _tableName;

        public EditLocalTableColumn SelectedColumn { get { return _selectedColumn; } set { _selectedColumn = value; NotifyChanged("SelectedColumn"); NotifyChanged("SelectedColumnObject"); } }

        /// <summary>
        /// Untyped counterpart of SelectedColumn; any value that is not an EditLocalTableColumn
        /// clears the selection.
        /// </summary>
        public object SelectedColumnObject { get { return _selectedColumn; } set { SelectedColumn = value as EditLocalTableColumn; } }

        public string TableName { get { return _tableName; } set { _tableName = value; NotifyChanged("TableName"); } }

        /// <summary>
        /// Requires a non-blank table name and at least one column; the column names themselves are
        /// not checked.
        /// </summary>
        public override bool IsOkDialogEnabled
        {
            get
            {
                if (string.IsNullOrWhiteSpace(TableName))
                {
                    return false;
                }
                if (!Columns.Any())
                {
                    return false;
                }
                return true;
            }
        }

        public bool IsAlterTable { get; set; }

        /// <summary>
        /// Rows with a non-blank OldName, in list order; CopiedOldColumns and CopiedNewColumns
        /// project this list, so index i in both refers to the same row.
        /// </summary>
        public List<EditLocalTableColumn> CopiedColumns
        {
            get
            {
                return Columns.Where(x => !string.IsNullOrWhiteSpace(x.OldName)).ToList();
            }
        }

        public List<string> CopiedOldColumns
        {
            get
            {
                return CopiedColumns.Select(x => x.OldName).ToList();
            }
        }
        public List<string> CopiedNewColumns
        {
            get
            {
                return CopiedColumns.Select(x => x.NewName).ToList();
            }
        }

        /// <summary>
        /// The table belongs to no database and gets one column per row, named by NewName in list
        /// order; OldName plays no part.
        /// </summary>
        public TableInfo GetTableInfo()
        {
            TableInfo tb = new TableInfo((DatabaseInfo)null);
            tb.Name = TableName;
            foreach (var c in Columns)
            {
                tb.Columns.Add(new ColumnInfo(tb) { Name = c.NewName });
            }
            return tb;
        }

    }
}
