/*
 * Wraps one displayed grid column as a filter-and-sort row for the emphasised columns list. Header
 * data comes straight from the DisplayColumnModel, while filter text and sort state are stored in
 * the owning table model, keyed by the column's UniquePath. The constructor reads the stored
 * filter text so the row starts with the current value, and later edits are written back through
 * OnFilterChanged.
 */
using TeldaVan.Core.GridView;
using TeldaVan.Core.Settings;
using System.Windows;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Project;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.Interfaces;
using DbShell.Driver.Common.Utility;
using System.Windows.Controls;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Filtering;

namespace TeldaVan.Core.GridView
{
    public class EmphasisedColumnModel : ColumnFilterModel
    {
        DisplayColumnModel _displayColumn;
        TableDataViewModelBase _model;
        public EmphasisedColumnModel(DisplayColumnModel displayColumn, TableDataViewModelBase model)
        {
            _displayColumn = displayColumn;
            _model = model;
            // Sets the base field directly, so the stored value is loaded without going through
            // the Filter property.
            _filter = _model.GetEmphasisedFilterText(displayColumn.Column.UniquePath);
        }

        public string ColumnImage { get { return _displayColumn.ColumnImage; } }
        public string HeaderText { get { return _displayColumn.HeaderText; } }
        public bool NotNull { get { return _displayColumn.NotNull; } }
        public DisplayColumnModel DisplayColumn { get { return _displayColumn; } }

        public override void OnFilterChanged()
        {
            base.OnFilterChanged();
            // The base handling runs first, then the new text is stored under this column's
            // UniquePath.
            _model.SetEmphasisedFilterText(_displayColumn.Column.UniquePath, this.Filter);
        }
        protected override void ClearFilter()
        {
            base.ClearFilter();
            // After clearing, the owning model raises a change for "EmphasisedColumns" so anything
            // bound to that list refreshes.
            _model.NotifyChanged("EmphasisedColumns");
        }

        public bool IsSortedAsc
        {
            get { return _model.IsEmphasisedSort(_displayColumn.Column.UniquePath, false); }
            // Assigning false does nothing. A sort is switched only by assigning true to
            // IsSortedAsc or IsSortedDesc, and false here is the descending flag.
            set { if (value) _model.SetEmphasisedSort(_displayColumn.Column.UniquePath, false); }
        }

        public bool IsSortedDesc
        {
            get { return _model.IsEmphasisedSort(_displayColumn.Column.UniquePath, true); }
            set { if (value) _model.SetEmphasisedSort(_displayColumn.Column.UniquePath, true); }
        }

    }
}
