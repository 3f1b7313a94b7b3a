/*
 * Builds search conditions for a table grid and passes them to the grid's table model. Each
 * condition row picks a display column by its unique path and parses its own filter text into a
 * DML condition. The dialog joins all rows that have a column with AND or OR. The combined
 * condition goes to the table model for highlight, find next and find previous, and the model's
 * IsSearching flag decides which of the find and stop commands are enabled.
 */
using TeldaVan.Core.GridView;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.DmlFramework;
using TeldaVan.Core.Filtering;
using System.Collections.ObjectModel;
using System.Linq;

namespace TeldaVan.Core.DialogModels
{
    public class SearchDataConditionModel : TeldaVan.Core.Filtering.ColumnFilterModel
    {
        public SearchDataDialogModel SearchModel { get; private set; }
        /// <summary>
        /// The column is kept as a path string, and Column looks it up in the dialog's list on
        /// every read, so a path not in that list reads back as null.
        /// </summary>
        public string ColumnPath;

        public System.Windows.Input.ICommand RemoveCommand { get; private set; }

        public DisplayColumnModel Column
        {
            get { return SearchModel.FindColumn(ColumnPath); }
            set
            {
                if (value != null)
                {
                    // Only the column's UniquePath is stored; assigning null clears the choice.
                    ColumnPath = value.Column.UniquePath;
                }
                else ColumnPath = null;

            }
        }

        public SearchDataConditionModel(SearchDataDialogModel parent)
        {
            SearchModel = parent;
            RemoveCommand = new RelayCommand(x => Remove());
        }

        void Remove()
        {
            SearchModel.Conditions.Remove(this);
        }

        public DmlfConditionBase GetCondition()
        {
            // A row without a matched column yields null, which the dialog's GetCondition filters
            // out.
            if (Column == null) return null;
            // The placeholder carries the column path as the expression the filter text applies
            // to; ParseFilter in the base class builds the condition from it.
            DmlfPlaceholderExpression ph = new DmlfPlaceholderExpression();
            ph.Value = ColumnPath;
            return ParseFilter(ph);
        }

        public override DbTypeBase CommonType
        {
            get
            {
                var col = this.Column;
                // The chosen column's type drives how the filter text is parsed; with no column
                // the base type is used.
                if (col != null) return col.Column.CommonType;
                return base.CommonType;
            }
        }

    }

    public class SearchDataDialogModel : ViewModelBase
    {
        public TableDataViewModelBase TableModel { get; private set; }

        public ObservableCollection<SearchDataConditionModel> Conditions { get; private set; }

        public System.Collections.Generic.List<TeldaVan.Core.GridView.DisplayColumnModel> Columns { get; private set; }

        public System.Windows.Input.ICommand AddConditionCommand { get; private set; }

        public System.Windows.Input.ICommand HighlightCommand { get; private set; }

        public System.Windows.Input.ICommand UnhighlightCommand { get; private set; }

        public System.Windows.Input.ICommand FindNextCommand { get; private set; }

        public System.Windows.Input.ICommand FindPrevCommand { get; private set; }

        public System.Windows.Input.ICommand StopSearchCommand { get; private set; }


        /// <summary>
        /// One flag backs both radio-style properties, so they are always opposite; each setter
        /// raises both names so both bindings update.
        /// </summary>
        bool _isOr = false;
        public bool IsAndCondition
        {
            get { return !_isOr; }
            set
            {
                _isOr = !value;
                NotifyChanged("IsAndCondition");
                NotifyChanged("IsOrCondition");
            }
        }
        public bool IsOrCondition
        {
            get { return _isOr; }
            set
            {
                _isOr = value;
                NotifyChanged("IsAndCondition");
                NotifyChanged("IsOrCondition");
            }
        }

        public SearchDataDialogModel (TableDataViewModelBase model, string predefinedColumn = null)
	    {
            TableModel = model;
            Conditions = new ObservableCollection<SearchDataConditionModel>();
            Columns = new System.Collections.Generic.List<TeldaVan.Core.GridView.DisplayColumnModel>();
            // Columns is a separate list filled once here, so later changes to
            // model.DisplayColumns are not seen.
            if (model.DisplayColumns != null)
                Columns.AddRange(model.DisplayColumns);
            if (predefinedColumn != null)
            {
                var newcond = new SearchDataConditionModel(this);
                Conditions.Add(newcond);
                // The path is set directly, so a predefined path that matches no column leaves the
                // row with a null Column.
                newcond.ColumnPath = predefinedColumn;
            }
            AddConditionCommand = new RelayCommand(x => AddCondition());
            HighlightCommand = new RelayCommand(x => TableModel.Highlight(GetCondition()));
            // Highlighting with null clears the current highlight.
            UnhighlightCommand = new RelayCommand(x => TableModel.Highlight(null));
            FindNextCommand = new RelayCommand(x => TableModel.FindNext(GetCondition()), x => !TableModel.IsSearching);
            FindPrevCommand = new RelayCommand(x => TableModel.FindPrev(GetCondition()), x => !TableModel.IsSearching);
            StopSearchCommand = new RelayCommand(x => TableModel.StopSearch(), x => TableModel.IsSearching);
	    }

        DmlfConditionBase GetCondition()
        {
            DmlfCompoudCondition cond;
            if (IsAndCondition)
                cond = new DmlfAndCondition();
            else
                cond = new DmlfOrCondition();
            // When no row has a column, an empty AND or OR condition is returned rather than null.
            cond.Conditions.AddRange(Conditions.Select(x => x.GetCondition()).Where(x => x != null));
            return cond;
        }

        void AddCondition ()
	    {
            Conditions.Add(new SearchDataConditionModel (this));
	    }

        public DisplayColumnModel FindColumn(string upath)
        {
            if (upath == null) return null;
            // Returns the first column with that path, or null when none matches.
            return Columns.FirstOrDefault(x => x.Column.UniquePath == upath);
        }

 
    }
}
