using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Utility;
using System.Windows.Input;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Filtering
{
    /// <summary>
    /// Filter text of one column (grid emphasis row, designer column, change-set condition, search
    /// row, map style condition). The text is parsed by FilterParserTool, according to the column's
    /// type, into a DML condition on the column placeholder; the commands of the column filter menus
    /// edit it. Programmatic changes call OnFilterChanged, the user's edits OnFilterUserChanged too.
    /// </summary>
    public class ColumnFilterModel : ViewModelBase
    {
        protected string _filter;
        private DmlfConditionBase _filterCondition;
        private bool _isParsed;

        [XmlElem]
        public string Filter
        {
            get { return _filter; }
            set
            {
                _filter = value;
                ClearParsedFilter();
                OnFilterChanged();
            }
        }

        /// <summary>
        /// The filter as the user edits it.
        /// </summary>
        public string FilterText
        {
            get { return Filter; }
            set { SetUserFilter(value); }
        }

        public bool HasFilter
        {
            get { return !string.IsNullOrEmpty(_filter); }
        }

        /// <summary>
        /// True when the filter text can't be parsed.
        /// </summary>
        public bool IsFilterError
        {
            get { return HasFilter && FilterCondition == null; }
        }

        public string FilterBackgroundColor
        {
            get { return IsFilterError ? "#FFCCCC" : "#FFFFFF"; }
        }

        /// <summary>
        /// Type of the filtered column; text unless a derived model knows better.
        /// </summary>
        public virtual DbTypeBase CommonType
        {
            get { return new DbTypeString(); }
        }

        public virtual FilterParserTool.ExpressionType FilterExpressionType
        {
            get { return FilterParserTool.GetExpressionType(CommonType); }
        }

        /// <summary>
        /// The expression standing for the column in FilterCondition.
        /// </summary>
        public virtual DmlfExpression CreatePlaceholderExpression()
        {
            return new DmlfPlaceholderExpression();
        }

        /// <summary>
        /// The parsed filter on the column placeholder (cached), or null without a filter or when it
        /// can't be parsed.
        /// </summary>
        public DmlfConditionBase FilterCondition
        {
            get
            {
                if (!_isParsed)
                {
                    _filterCondition = ParseFilter(CreatePlaceholderExpression());
                    _isParsed = true;
                }
                return _filterCondition;
            }
        }

        public DmlfConditionBase ParseFilter(DmlfExpression columnValue)
        {
            if (!HasFilter)
                return null;
            return FilterParserTool.ParseFilterExpression(FilterExpressionType, columnValue, _filter);
        }

        /// <summary>
        /// Drops the parsed condition, e.g. after the column (and so its type) changed.
        /// </summary>
        public void ClearParsedFilter()
        {
            _isParsed = false;
            _filterCondition = null;
            NotifyChanged("IsFilterError");
            NotifyChanged("FilterBackgroundColor");
        }

        public virtual void OnFilterChanged()
        {
            NotifyChanged("Filter");
            NotifyChanged("FilterText");
            NotifyChanged("HasFilter");
            NotifyChanged("IsFilterError");
            NotifyChanged("FilterBackgroundColor");
        }

        public virtual void OnFilterUserChanged()
        {
        }

        private void SetUserFilter(string filter)
        {
            Filter = filter;
            OnFilterUserChanged();
        }

        protected virtual void ClearFilter()
        {
            SetUserFilter(null);
        }

        protected virtual bool ClearFilterEnabled()
        {
            return HasFilter;
        }

        ICommand _clearFilterCommand, _setFilterCommand, _showFilterEditorCommand, _editNumberFilterCommand,
            _editDateTimeFilterCommand, _editDateTimeIntervalCommand, _editTextFilterCommand;

        public ICommand ClearFilterCommand
        {
            get { return _clearFilterCommand ?? (_clearFilterCommand = new RelayCommand(p => ClearFilter(), p => ClearFilterEnabled())); }
        }

        /// <summary>
        /// Sets the filter given as the command parameter, e.g. "NULL" or "this week".
        /// </summary>
        public ICommand SetFilterCommand
        {
            get { return _setFilterCommand ?? (_setFilterCommand = new RelayCommand(p => SetUserFilter(p.ToString()))); }
        }

        public ICommand ShowFilterEditorCommand
        {
            get
            {
                return _showFilterEditorCommand ?? (_showFilterEditorCommand = new RelayCommand(p =>
                {
                    var res = Injecting.Dialog.EditFilterBox(Filter);
                    if (res != Filter)
                        SetUserFilter(res);
                }));
            }
        }

        public ICommand EditNumberFilterCommand
        {
            get { return _editNumberFilterCommand ?? (_editNumberFilterCommand = new RelayCommand(p => EditFilterDialog(p.ToString(), new CustomAutoFilterModelNumber()))); }
        }

        public ICommand EditDateTimeFilterCommand
        {
            get { return _editDateTimeFilterCommand ?? (_editDateTimeFilterCommand = new RelayCommand(p => EditFilterDialog(p.ToString(), new CustomAutoFilterModelDateTime()))); }
        }

        public ICommand EditTextFilterCommand
        {
            get { return _editTextFilterCommand ?? (_editTextFilterCommand = new RelayCommand(p => EditFilterDialog(p.ToString(), new CustomAutoFilterModelText()))); }
        }

        /// <summary>
        /// Filters the chosen interval, both ends to the minute.
        /// </summary>
        public ICommand EditDateTimeIntervalCommand
        {
            get
            {
                return _editDateTimeIntervalCommand ?? (_editDateTimeIntervalCommand = new RelayCommand(p =>
                {
                    var model = new TimeIntervalEditorModel();
                    if (Injecting.Dialog.ShowTimeIntervalDialog(model))
                        SetUserFilter(">=" + StringTool.DateTimeToStringMinutes(model.Value.From) + " <=" + StringTool.DateTimeToStringMinutes(model.Value.To));
                }));
            }
        }

        private void EditFilterDialog(string arg, CustomAutoFilterModelBase model)
        {
            model.InitializeArg(arg);
            if (Injecting.Dialog.CustomAutoFilterDialog(model))
                SetUserFilter(model.BuildFilter());
        }
    }
}
