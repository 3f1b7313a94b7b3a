/*
 * Wraps one grid column for binding, answering header, key, sort and filter questions by asking
 * the owning TableDataViewModelBase with the column's DisplayIndex. Its commands open filter
 * dialogs, write the result back with SetFilterText, call UpdateIfChangedFilters and then
 * NotifyChangedFilter so bound properties re-read. Visibility and frozen state live in local
 * fields and are mirrored to the view model by UniquePath. A visibility change can spread to every
 * column selected in the column manager, found through a messenger request. The file also holds a
 * page of loaded rows that can apply a compiled change set, and small message classes that name
 * the grid view model they concern.
 */
using System;
using System.Linq;
using TeldaVan.Core.Utility;
using System.Windows.Input;
using System.Windows;
using TeldaVan.Core.Project;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Filtering;
using TeldaVan.Core.ChangeSet;
using TeldaVan.Core.MainWindow;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.CommonDataLayer;

namespace TeldaVan.Core.GridView
{
    public class DisplayColumnModel : ViewModelBase
    {
        /// <summary>
        /// Owning grid view model; every filter, sort and line-display query below goes through it,
        /// keyed by Column.DisplayIndex.
        /// </summary>
        TableDataViewModelBase _viewModel;
        public TableDataDisplay.Column Column;

        /// <summary>
        /// Set directly by FreezeOnCreate without notification; the IsFrozenColumn setter is the
        /// path that also informs the view model.
        /// </summary>
        bool _isFrozenColumn = false;

        public EmphasisedColumnModel EmphasisedColumn;

        public DisplayColumnModel(TableDataDisplay.Column column, TableDataViewModelBase viewModel)
        {
            this.Column = column;
            _viewModel = viewModel;

            // Each can-execute predicate is re-evaluated by RelayCommand, so these commands enable
            // and disable as the grid's state changes.
            this.EditInSqlFilterCommand = new RelayCommand(p => EditInSqlFilter(), p => _viewModel.SqlFilterEnabled);

            // Enabled only when the grid is editable and the column's UniquePath contains no "/".
            this.SetValueForAllRowsInFilterCommand = new RelayCommand(p => SetValueForAllRowsInFilter(), p => !_viewModel.IsReadOnly && !Column.UniquePath.Contains("/"));
            // ShowColumnValuesQuery reads both BaseTableName and Column.TableColumn.Name, so the
            // command stays disabled unless both exist.
            this.ShowColumnValuesQueryCommand = new RelayCommand(x => ShowColumnValuesQuery(), p => _viewModel.BaseTableName != null && Column.TableColumn != null);

            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<ResetFilterIconsMessage>(this, HandleResetFilterIconsMessage);
        }

        void HandleResetFilterIconsMessage(ResetFilterIconsMessage obj)
        {
            // The message reaches every registered column of every grid; the reference check keeps
            // columns of other grids from refreshing.
            if (!object.ReferenceEquals(obj.Model, _viewModel)) return;
            NotifyChangedFilter();
        }

        void SetValueForAllRowsInFilter()
        {
            // The dialog returns null on cancel, which aborts; "NULL" is offered as a choice, and
            // whatever string comes back is passed on as typed.
            var value = Injecting.Dialog.InputBoxWithCombo(@"Type new column value. All rows in active filter will be updated",
                new string[] { "NULL" }, "");
            if (value == null) return;
            _viewModel.SetColumnValueForAllRowsInFilter(this.Column.UniquePath, value);
        }

        void EditInSqlFilter()
        {
            _viewModel.UseSqlFilter = true;
            // Seeds the SQL filter with the bracketed header, so a header Price gives "[Price]",
            // and then asks the view to focus the SQL filter box.
            _viewModel.SetSqlFilter($"[{Column.HeaderText}]", false);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new TeldaVan.Core.Messages.FocusSqlFilterMessage { Model = _viewModel });
        }

        public string HeaderText { get { return Column.HeaderText; } }
        public bool NotNull { get { return Column.NotNull; } }
        public bool IsPrimaryKey { get { return Column.IsPrimaryKey; } }
        public bool IsForeignKey { get { return Column.IsForeignKey; } }
        /// <summary>
        /// True only for a foreign key that is not also part of the primary key.
        /// </summary>
        public bool IsOnlyForeignKey { get { return !IsPrimaryKey && IsForeignKey; } }
        public string ColumnImage
        {
            get
            {
                if (this.Column == null) return null;
                var so = Column.SourceColumnObject;
                if (so == null) return null;
                return so.Image;
            }
        }

        public bool IsColumnImage
        {
            get
            {
                string img = ColumnImage;
                // The generic column icon counts as no special image, so only other image paths
                // make this true.
                return img != null && img != "/Images/columnsmall.png";
            }
        }

        /// <summary>
        /// A filter that fails to parse reports IsFilterError instead, so the two flags are never
        /// both true.
        /// </summary>
        public bool IsFilter { get { return !string.IsNullOrEmpty(_viewModel.GetFilterText(Column.DisplayIndex)) && !_viewModel.IsErrorInFilter(Column.DisplayIndex); } }
        public bool IsFilterError { get { return _viewModel.IsErrorInFilter(Column.DisplayIndex); } }
        /// <summary>
        /// Both flags need this column to be the current sort column; the explicit comparisons with
        /// false and true pick the direction.
        /// </summary>
        public bool IsSortAsc { get { return Column.DisplayIndex == _viewModel.GetCurrentSortIndex() && _viewModel.GetSortedDescFlag() == false; } }
        public bool IsSortDesc { get { return Column.DisplayIndex == _viewModel.GetCurrentSortIndex() && _viewModel.GetSortedDescFlag() == true; } }

        ICommand _sortCommand;
        public ICommand SortCommand
        {
            get
            {
                // Created on first read and cached, so bindings always receive the same command
                // instance.
                if (_sortCommand == null)
                {
                    _sortCommand = new RelayCommand(p =>
                    {
                        // The parameter's ToString must read "true" or "false" in any letter case,
                        // as bool.Parse demands; it becomes Sort's first argument.
                        _viewModel.Sort(bool.Parse(p.ToString()), Column.DisplayIndex);
                    });
                }
                return _sortCommand;
            }
        }

        ICommand _clearFilterCommand;
        public ICommand ClearFilterCommand
        {
            get
            {
                if (_clearFilterCommand == null)
                {
                    _clearFilterCommand= new RelayCommand(p =>
                    {
                        // Clearing stores null as the filter text; the command is enabled only
                        // while the column has non-empty filter text.
                        _viewModel.SetFilterText(Column.DisplayIndex, null);
                        NotifyChangedFilter();
                    }, p => !string.IsNullOrEmpty(_viewModel.GetFilterText(Column.DisplayIndex)));
                }
                return _clearFilterCommand;
            }
        }

        ICommand _showFilterEditorCommand;
        public ICommand ShowFilterEditorCommand
        {
            get
            {
                if (_showFilterEditorCommand == null)
                {
                    _showFilterEditorCommand = new RelayCommand(p =>
                    {
                        ShowFilterDialog();
                    });
                }
                return _showFilterEditorCommand;
            }
        }

        ICommand _editNumberFilterCommand;
        public ICommand EditNumberFilterCommand
        {
            get
            {
                if (_editNumberFilterCommand == null)
                {
                    _editNumberFilterCommand = new RelayCommand(p =>
                    {
                        // The parameter's text is handed to the dialog model's InitializeArg to
                        // preset the editor.
                        EditNumberFilterDialog(p.ToString());
                    });
                }
                return _editNumberFilterCommand;
            }
        }

        ICommand _editDateTimeFilterCommand;
        public ICommand EditDateTimeFilterCommand
        {
            get
            {
                if (_editDateTimeFilterCommand == null)
                {
                    _editDateTimeFilterCommand = new RelayCommand(p =>
                    {
                        EditDateTimeFilterDialog(p.ToString());
                    });
                }
                return _editDateTimeFilterCommand;
            }
        }

        ICommand _editDateTimeIntervalCommand;
        public ICommand EditDateTimeIntervalCommand
        {
            get
            {
                if (_editDateTimeIntervalCommand == null)
                {
                    _editDateTimeIntervalCommand = new RelayCommand(p =>
                    {
                        EditDateTimeIntervalDialog();
                    });
                }
                return _editDateTimeIntervalCommand;
            }
        }
        
        ICommand _editTextFilterCommand;
        public ICommand EditTextFilterCommand
        {
            get
            {
                if (_editTextFilterCommand == null)
                {
                    _editTextFilterCommand = new RelayCommand(p =>
                    {
                        EditTextFilterDialog(p.ToString());
                    });
                }
                return _editTextFilterCommand;
            }
        }

        ICommand _setFilterCommand;
        public ICommand SetFilterCommand
        {
            get
            {
                if (_setFilterCommand == null)
                {
                    _setFilterCommand = new RelayCommand(p =>
                    {
                        // The FilterText setter already writes to the view model and notifies; the
                        // second NotifyChangedFilter below runs after UpdateIfChangedFilters.
                        this.FilterText = p.ToString();

                        _viewModel.UpdateIfChangedFilters();
                        NotifyChangedFilter();

                    });
                }
                return _setFilterCommand;
            }
        }

        /// <summary>
        /// Raises change notices for all filter-derived properties at once; call it after any
        /// change to this column's filter text.
        /// </summary>
        public void NotifyChangedFilter()
        {
            this.NotifyChanged("Filter");
            this.NotifyChanged("IsFilter");
            this.NotifyChanged("FilterBackgroundColor");
            this.NotifyChanged("FilterText");
            this.NotifyChanged("IsFilterError");
            this.NotifyChanged("FilterTextSingleLine");
            this.NotifyChanged("FilterTextMultiLine");
        }

        void EditDateTimeIntervalDialog()
        {
            var model = new DialogModels.TimeIntervalEditorModel();
            var ret = Injecting.Dialog.ShowTimeIntervalDialog(model);
            if (ret)
            {
                // The interval becomes two conditions separated by a space, ">=" for From and "<="
                // for To, each formatted to minutes by StringTool.
                string filter = ">=" + StringTool.DateTimeToStringMinutes(model.Value.From) + " <=" + StringTool.DateTimeToStringMinutes(model.Value.To);
                _viewModel.SetFilterText(Column.DisplayIndex, filter);

                _viewModel.UpdateIfChangedFilters();
                NotifyChangedFilter();
            }
        }

        /// <summary>
        /// Shared by the number, date/time and text editors: the model is preset from arg, and only
        /// when the dialog returns true does its built filter replace the column's filter and
        /// refresh.
        /// </summary>
        void EditFilterDialog(string arg, CustomAutoFilterModelBase model)
        {
            model.InitializeArg(arg);
            bool ret = Injecting.Dialog.CustomAutoFilterDialog(model);
            if (ret)
            {
                string filter = model.BuildFilter();
                _viewModel.SetFilterText(Column.DisplayIndex, filter);
                _viewModel.UpdateIfChangedFilters();
                NotifyChangedFilter();
            }
        }

        void EditNumberFilterDialog(string arg)
        {
            var model = new CustomAutoFilterModelNumber();
            EditFilterDialog(arg, model);
        }

        void EditDateTimeFilterDialog(string arg)
        {
            var model = new CustomAutoFilterModelDateTime();
            EditFilterDialog(arg, model);
        }

        void EditTextFilterDialog(string arg)
        {
            var model = new CustomAutoFilterModelText();
            EditFilterDialog(arg, model);
        }

        void ShowFilterDialog()
        {
            // Read before the dialog so that only a different result triggers the filter update
            // and notifications; returning the same text changes nothing.
            string origFilter = _viewModel.GetFilterText(Column.DisplayIndex);

            var newFilter = Injecting.Dialog.EditFilterBox(_viewModel.GetFilterText(Column.DisplayIndex));

            if (newFilter != origFilter)
            {
                _viewModel.SetFilterText(Column.DisplayIndex, newFilter);
                _viewModel.UpdateIfChangedFilters();
                NotifyChangedFilter();
            }
        }

        public string FilterBackgroundColor
        {
            get
            {
                // White for a valid or empty filter, pale red when the view model reports an error
                // in this column's filter.
                if (!_viewModel.IsErrorInFilter(Column.DisplayIndex)) return "#FFFFFF";
                return "#FFCCCC";
            }
        }

        public string FilterTextInternal { get { return _viewModel.GetFilterText(Column.DisplayIndex); } }
        /// <summary>
        /// Counts pieces split on '\n'; null or text without a newline gives 1, and "a\nb\n" gives
        /// 3 because the trailing newline leaves an empty last piece.
        /// </summary>
        public int LineCount
        {
            get
            {
                string s = FilterTextInternal;
                if (s != null && s.Contains("\n"))
                {
                    return s.Split('\n').Length;
                }
                else return 1;
            }
        }
        /// <summary>
        /// LineCount is never below 1, so exactly one of these two flags is true.
        /// </summary>
        public bool FilterTextMultiLine { get { return LineCount > 1; } }
        public bool FilterTextSingleLine { get { return LineCount == 1; } }

        public bool ColumnIsNumber
        {
            get
            {
                // The four ColumnIs flags compare the same expression type with different values,
                // so at most one of them is true.
                return _viewModel.GetFilterExpressionType(Column.DisplayIndex) ==
                            FilterParserTool.ExpressionType.Number;
            }
        }

        public bool ColumnIsString
        {
            get
            {
                return _viewModel.GetFilterExpressionType(Column.DisplayIndex) ==
                            FilterParserTool.ExpressionType.String;
            }
        }
        public bool ColumnIsLogical
        {
            get
            {
                return _viewModel.GetFilterExpressionType(Column.DisplayIndex) ==
                            FilterParserTool.ExpressionType.Logical;
            }
        }

        public bool ColumnIsDateTime
        {
            get
            {
                return _viewModel.GetFilterExpressionType(Column.DisplayIndex) ==
                            FilterParserTool.ExpressionType.DateTime;
            }
        }

        string ColumnKey
        {
            get
            {
                // Combines the grid's content key with the column's ResultName, so key K and
                // result name Name give "K_Name"; null when the grid has no content key.
                var key = _viewModel.GetContentKey(false);
                if (key != null) return key + "_" + Column.ResultName;
                return null;
            }
        }

        public bool AllowDisplayMoreLines
        {
            get
            {
                // Stored in the view model per DisplayIndex; no change notification is raised
                // here.
                return _viewModel.GetAllowDisplayMoreLines(Column.DisplayIndex);
            }
            set { _viewModel.SetAllowDisplayMoreLines(Column.DisplayIndex, value); }
        }

        public string FilterText
        {
            get
            {
                // Multi-line filters are summarised instead of shown, so three lines give "(3
                // lines)"; the setter always stores the raw text.
                var lc = LineCount;
                if (lc == 1) return FilterTextInternal;
                else return string.Format("({0} lines)", lc);
            }
            set
            {
                _viewModel.SetFilterText(Column.DisplayIndex, value);
                this.NotifyChangedFilter();
            }
        }

        /// <summary>
        /// Both events fire after the local field changes, carrying the column and its new state.
        /// </summary>
        public event Action<DisplayColumnModel, bool> ColumnFrozenChanged;
        public event Action<DisplayColumnModel, bool> ColumnVisibilityChanged;

        bool _isColumnVisible = true;

        public bool IsColumnVisible
        {
            set
            {
                // Leaving early on an unchanged value avoids a needless messenger round trip and a
                // second batch update.
                if (_isColumnVisible == value) return;

                _isColumnVisible = value;
                NotifyChanged("IsColumnVisible");

                if (ColumnVisibilityChanged != null) ColumnVisibilityChanged(this, _isColumnVisible);

                // Send runs the handlers synchronously, so SelectedColumns is read below only
                // after a handler has filled it.
                GetColumnManagerSelectedColumns msg = new GetColumnManagerSelectedColumns
                {
                    Model = _viewModel
                };
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(msg);
                // The flag brackets all SetColumnVisibility calls, and NotifyColumnArrangeChanged
                // runs once at the end instead of after each column.
                _viewModel.BatchChangingColumnVisibility = true;
                _viewModel.SetColumnVisibility(Column.UniquePath, value);

                // The change spreads only when this column is itself selected; the other selected
                // columns are set through their fields, bypassing their setters, so they send no
                // further message and raise no ColumnVisibilityChanged.
                if (msg.SelectedColumns.Contains(this))
                {
                    foreach (var c in msg.SelectedColumns)
                    {
                        _viewModel.SetColumnVisibility(c.Column.UniquePath, value);
                        c._isColumnVisible = value;
                        c.NotifyChanged("IsColumnVisible");
                    }
                }

                _viewModel.BatchChangingColumnVisibility = false;
                _viewModel.NotifyColumnArrangeChanged();
            }
            get { return _isColumnVisible; }
        }

        /// <summary>
        /// Both ...OnCreate methods set the field only, raising no notification or event and making
        /// no view model call.
        /// </summary>
        public void HideOnCreate()
        {
            _isColumnVisible = false;
        }

        public void FreezeOnCreate()
        {
            _isFrozenColumn = true;
        }

        public bool IsColumnManagerEnabled
        {
            get
            {
                // Checked on each read, so the column manager availability follows the current
                // licensing state.
                return Licensing.HasFeature("column_manager");
            }
        }


        public bool IsFrozenColumn
        {
            get
            {
                return _isFrozenColumn;
            }
            set
            {
                if (_isFrozenColumn == value) return;

                _isFrozenColumn = value;
                NotifyChanged("IsFrozenColumn");
                // Frozen state is mirrored to the view model by UniquePath before
                // ColumnFrozenChanged fires.
                _viewModel.SetColumnFrozen(Column.UniquePath, value);

                if (ColumnFrozenChanged != null) ColumnFrozenChanged(this, _isFrozenColumn);
            }
        }

        public ICommand EditInSqlFilterCommand { get; private set; }
        public ICommand SetValueForAllRowsInFilterCommand { get; private set; }
        public ICommand ShowColumnValuesQueryCommand { get; private set; }

        void ShowColumnValuesQuery()
        {
            // Reuses the grid's current select but replaces its columns, grouping and ordering,
            // giving one row per distinct column value with its row count, most frequent first;
            // other parts of that select are left as they are.
            var sel = _viewModel.GetSelect();
            sel.Columns.Clear();
            var src = new DbShell.Driver.Common.DmlFramework.DmlfSource() { TableOrView = _viewModel.BaseTableName, Alias = "basetbl" };
            sel.Columns.Add(DbShell.Driver.Common.DmlFramework.DmlfResultField.BuildFromColumn(Column.TableColumn.Name, src));
            // The grouping expression is built separately from the same column name and source
            // aliased basetbl, matching the result column.
            sel.GroupBy = new DbShell.Driver.Common.DmlFramework.DmlfGroupByCollection { new DbShell.Driver.Common.DmlFramework.DmlfGroupByItem { Expr = DbShell.Driver.Common.DmlFramework.DmlfResultField.BuildFromColumn(Column.TableColumn.Name, src).Expr } };
            // The same COUNT(*) expression object serves as the result column and as the
            // descending sort key.
            var cnt = new DbShell.Driver.Common.DmlFramework.DmlfSqlValueExpression { Value = "COUNT(*)" };
            sel.Columns.Add(new DbShell.Driver.Common.DmlFramework.DmlfResultField { Alias = "Row Count", Expr = cnt });

            sel.OrderBy = new DbShell.Driver.Common.DmlFramework.DmlfSortOrderCollection { new DbShell.Driver.Common.DmlFramework.DmlfSortOrderItem { Expr = cnt, OrderType = DbShell.Driver.Common.DmlFramework.DmlfSortOrderType.Desc } };

            var sql = _viewModel.Display.GetQuery(sel);
            // The generated SQL opens in a new SQL window on the grid's related connection.
            MainWindowModel.Instance.NewSqlWindow(sql, _viewModel.RelatedConnection, false, null, true, true);
        }
    }

    /// <summary>
    /// One page of rows, held in a CdlTable built from the table structure and numbered by
    /// PageIndex; PreventUnload flags a page to be kept loaded.
    /// </summary>
    public class TableDataModelPage
    {
        public CdlTable Table;
        public int PageIndex;
        public bool PreventUnload;

        public TableDataModelPage(TableInfo structure, int pageIndex)
        {
            Table = new CdlTable(structure);
            PageIndex = pageIndex;
        }

        public void ApplyChangesFromChangeSet( TeldaVan.Core.ChangeSet.ChangeSetCompiledModel changeSet, bool removeFromChangeSet, TableDataDisplay display, TableDataViewModelBase model)
        {
            // Nothing is applied without a display; otherwise the change set is applied to this
            // page's rows under the grid's base table name when both exist.
            if (display == null) return;
            display.GetAsyncColumnIndexes();
            if (changeSet != null && Table != null)
            {
                changeSet.ApplyOnTable(model.BaseTableName, Table);
            }
        }

        public bool HasChanges
        {
            get
            {
                // True when any row's state differs from Normal; an empty page reports false.
                return this.Table.Rows.Any(x => x.RowState != CdlRowState.Normal);
            }
        }
    }

    /// <summary>
    /// Asks the grid identified by Model to move to the row index in Row.
    /// </summary>
    public class GoToRowMessage
    {
        public TableDataViewModelBase Model;
        public int Row;
    }

    /// <summary>
    /// Handled by each DisplayColumnModel of the named grid, which re-raises its filter
    /// notifications.
    /// </summary>
    public class ResetFilterIconsMessage
    {
        public TableDataViewModelBase Model;
    }

    public class ClosedSearchMessage
    {
        public TableDataViewModelBase Model;
    }

    /// <summary>
    /// Carries the grid and fields for the current cell's row wrapper and column index.
    /// </summary>
    public class GetCurrentCellMessage
    {
        public TableDataViewModelBase Model;
        public CdlRowWrapper Row;
        public int Column;
    }

    /// <summary>
    /// Carries a grid, a range of row indexes and whether the page can be unloaded.
    /// </summary>
    public class DeterminePageStateMessage
    {
        public TableDataViewModelBase Model;
        public int IndexOfFirstPageRow;
        public int IndexOfLastPageRow;
        public bool CanBeUnloaded;
    }
}
