/*
 * Wraps one grid row around a CdlRow that may not be loaded yet, exposing the row state, cell
 * wrappers and a lookup of values by column path. The row starts null while loading. LoadedDataRow
 * stores it, and NotifyChanged then invalidates the model's row and calls the optional callback.
 * Implementing IDmlfNamespace lets the model's highlight condition be evaluated against this
 * wrapper.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using FastWpfGrid;
using System;
using System.Linq;
using System.Windows;

namespace TeldaVan.Core.GridView
{
    public class CdlRowWrapper: IDmlfNamespace
    {
        CdlRow _row;
        TableDataViewModelBase _model;
        /// <summary>
        /// Non-null marks a row added in the grid; IsNew tests only this.
        /// </summary>
        internal int? _newRowIndex;
        int _index;
        
        QueryResultInfo _resultInfo;

        /// <summary>
        /// When set, cells map grid columns straight to these table columns instead of the display
        /// columns.
        /// </summary>
        internal TableColumnAppObject[] _originalColumns;

        /// <summary>
        /// Optional callback, called with CellsChangedActionArg after each NotifyChanged.
        /// </summary>
        public Action<object> CellsChangedAction;
        public object CellsChangedActionArg;

        public CdlRowWrapper(CdlRow row, TableDataViewModelBase model, int index, int? newRowIndex = null, TableColumnAppObject[] originalColumns = null)
        {
            _row = row;
            _model = model;
            _index = index;
            _newRowIndex = newRowIndex;
            _originalColumns = originalColumns;
        }

        public CdlRowCellCollection Cells
        {
            get
            {
                // Returns a new collection on each read; the collection holds only this wrapper.
                return new CdlRowCellCollection(this);
            }
        }

        public bool IsModified
        {
            get
            {
                if (_row == null)
                    return false;
                return _row.RowState == CdlRowState.Modified;
            }
        }

        public bool IsDeleted
        {
            get
            {
                if (_row == null)
                    return false;
                return _row.RowState == CdlRowState.Deleted;
            }
        }

        public bool IsNew
        {
            get
            {
                return _newRowIndex.HasValue;
            }
        }

        public bool IsError { get; set; }

        public bool IsChecked { get; set; }

        public int RowIndex
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
            }
        }

        /// <summary>
        /// One-based index for display: row 0 shows as 1.
        /// </summary>
        public int RowIndex1
        {
            get
            {
                return _index + 1;
            }
        }
        
        /// <summary>
        /// Same test as IsEmpty: true until LoadedDataRow supplies the data.
        /// </summary>
        public bool IsLoading
        {
            get { return _row == null; }
        }

        public void DeleteRow()
        {
            this.Model.DeleteRow(_row);
        }

        public TableDataViewModelBase Model
        {
            get
            {
                return _model;
            }
        }

        public CdlRow Row
        {
            get
            {
                return _row;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return _row == null;
            }
        }


        public void NotifyChanged()
        {
            // Uses the current RowIndex, so a moved row needs RowIndex reassigned before
            // notifying.
            _model.InvalidateRow(_index);
            if (CellsChangedAction != null)
                CellsChangedAction(CellsChangedActionArg);
        }

        public bool IsHighlighted
        {
            get
            {
                // Without a condition no row is highlighted; otherwise the condition receives this
                // wrapper as its namespace.
                if (_model.HighlightCondition == null)
                    return false;
                return _model.HighlightCondition.EvalCondition(this);
            }
        }

        public void LoadedDataRow(CdlRow cdlRow)
        {
            _row = cdlRow;
            NotifyChanged();
        }

        public bool HasAsyncData(int colindex)
        {
            if (Model == null || Model.Display == null)
                return false;
            // Expects colindex to be within the display columns; a model without Display gives
            // false.
            return Model.Display.Columns[colindex].IsDataLength;
        }

        object IDmlfNamespace.GetValue(string variable)
        {
            if (_row == null)
                return null;
            // Matches the variable against each display column's UniquePath. A loading row, an
            // unknown path, or a missing or negative result index gives null.
            var column = Model.Display.Columns.FirstOrDefault(x => x.UniquePath == variable);
            if (column == null || column.ResultIndex == null || column.ResultIndex < 0)
                return null;
            return _row[column.ResultIndex.Value];
        }

        
        public IFastGridCell GetCell(int column)
        {
            return Cells[column];
        }
    }
}
