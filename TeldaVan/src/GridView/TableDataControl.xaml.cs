/*
 * Shows a table view model in a FastWpfGrid grid, together with a column manager list, an SQL
 * filter combo box and a status bar. The model is whatever TableDataViewModelBase sits in
 * DataContext. When DataContext changes, the previous model is detached and closed, and LoadData
 * binds the new one to the grid before it is opened. Messages from the shared MvvmLight messenger
 * carry a model, and several handlers compare it with their own so that only the control showing
 * that model reacts. Clicks on a column header open the shared "menuColumn" resource menu, and
 * closing that menu applies any filter changes made in it.
 */
namespace TeldaVan.GridView
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using TeldaVan.Core.GridView;
    using TeldaVan.Core.Utility;
    using TeldaVan.Core.Project;
    using TeldaVan.Core.AppObjects;
    using FastWpfGrid;
    using TeldaVan.Core.Messages;
    using TeldaVan.Core.MainWindow;
    using GalaSoft.MvvmLight.Messaging;

    public partial class TableDataControl : UserControl
    {
        /// <summary>
        /// The model this control is currently wired to, set by LoadData. When DataContext changes,
        /// Model already returns the new value, so this field is the only way to reach the old
        /// model to unsubscribe and close it.
        /// </summary>
        private TableDataViewModelBase _bindedModel;
        private bool _isInEditingMode;
        /// <summary>
        /// When non-null, grid_PreparingCellForEdit places this text in the cell editor with the
        /// caret at its end instead of selecting the existing text.
        /// </summary>
        private string _setEditingText;

        /// <summary>
        /// Initializes a new instance of the <see cref="TableDataControl"/> class.
        /// </summary>
        public TableDataControl()
        {
            // This runs before InitializeComponent, so anything it adds to Resources already
            // exists when the XAML is loaded.
            WpfTools.CreateLocalFilterMenu(Resources);
            this.InitializeComponent();
            // Messenger.Default is shared by every instance, so each open control receives every
            // message. This is why the handlers check the message's model against their own.
            Messenger.Default.Register<GoToRowMessage>(this, HandleGoToRow);
            Messenger.Default.Register<ResetFilterIconsMessage>(this, ResetFilterIcons);
            Messenger.Default.Register<GetCurrentCellMessage>(this, GetCurrentCell);
            Messenger.Default.Register<FocusSqlFilterMessage>(this, HandleFocusSqlFilter);
            Messenger.Default.Register<GetColumnManagerSelectedColumns>(this, HandleGetColumnManagerSelectedColumns);
            Messenger.Default.Register<DeterminePageStateMessage>(this, HandleDeterminePageVisibility);
            Messenger.Default.Register<ClosedSearchMessage>(this, HandleClosedSearchMessage);
            Messenger.Default.Register<MasterDetailVisibilityChanged>(this, HandleMasterDetailVisibilityChanged);
            // Each element gets its own Copy binding, so Ctrl+C copies column headers when it
            // comes from the column list and copies cells when it comes from the grid.
            this.lbxColumns.CommandBindings.Add(
                new CommandBinding(ApplicationCommands.Copy, OnExecutedCopyColumnsEx, OnCanExecuteCopyColumnsEx));
            this.grid.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, OnExecutedCopyCells));
        }

        /// <summary>
        /// Copies the selected cells in the form chosen on the ribbon (SelectedCopyCommandId).
        /// </summary>
        private void OnExecutedCopyCells(object sender, ExecutedRoutedEventArgs e)
        {
            // Without a model there is no selection to copy.
            if (Model == null)
                return;
            // A null or unrecognised id falls through to the default case, which copies the cells
            // without headers.
            switch (MainWindowModel.Instance.SelectedCopyCommandId)
            {
                case "with_headers": Model.Selection.CopyToClipboard(true); break;
                case "csv_comma": Model.Selection.CopyToClipboardAsCsv(","); break;
                case "csv_semicolor": Model.Selection.CopyToClipboardAsCsv(";"); break;
                case "html_table": Model.Selection.CopyToClipboardAsHtml(); break;
                default: Model.Selection.CopyToClipboard(false); break;
            }
        }

        private static void OnCanExecuteCopyColumnsEx(object sender, CanExecuteRoutedEventArgs e)
        {
            // Copy is always enabled; with nothing selected it copies an empty string.
            e.CanExecute = true;
        }

        /// <summary>
        /// Joins the header texts of the selected columns with CRLF, placing the separator only
        /// between items. For example, selecting Id and Name gives "Id\r\nName". Items that are not
        /// DisplayColumnModel are skipped.
        /// </summary>
        private static void OnExecutedCopyColumnsEx(object sender, ExecutedRoutedEventArgs e)
        {
            var listBox = sender as ListBox;
            if (listBox == null) return;
            var started = false;
            var sb = new StringBuilder();
            foreach (var col in listBox.SelectedItems)
            {
                var displayCol = col as DisplayColumnModel;
                if (displayCol != null)
                {
                    if (started) sb.Append("\r\n");
                    sb.Append(displayCol.Column.HeaderText);
                    started = true;
                }
            }

            GuiTool.CopyToClipboard(sb.ToString());
        }

        private void HandleMasterDetailVisibilityChanged(MasterDetailVisibilityChanged obj)
        {
            var model = obj.Model;
            var current = Model;
        }

        /// <summary>
        /// Decides whether a page of rows may be unloaded. It answers false if any row in the
        /// inclusive range IndexOfFirstPageRow..IndexOfLastPageRow is scroll-visible, frozen or
        /// selected. For example, for page rows 100–199 with row 150 selected, CanBeUnloaded
        /// becomes false. Messages for another model leave CanBeUnloaded untouched.
        /// </summary>
        private void HandleDeterminePageVisibility(DeterminePageStateMessage obj)
        {
            if (obj.Model != Model)
                return;
            
            var active = grid.GetActiveRows();
            // Starts as true; the loop can only clear it, and it stops at the first row still in
            // use.
            obj.CanBeUnloaded = true;
            for (var i = obj.IndexOfFirstPageRow; i <= obj.IndexOfLastPageRow; i++)
            {
                if (active.ScrollVisible.Contains(i) ||
                    active.Frozen.Contains(i) ||
                    active.Selected.Contains(i))
                {
                    obj.CanBeUnloaded = false;
                    break;
                }
            }
        }

        private void HandleFocusSqlFilter(FocusSqlFilterMessage obj)
        {
            // Deferred to ApplicationIdle so the focus change happens after pending layout and
            // input work, not during message handling.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(DoFocusSqlFilter));
        }

        private void DoFocusSqlFilter()
        {
            cbxSqlFilter.Focus();
        }

        /// <summary>
        /// When true, grid_SelectedCellsChanged passes selection changes to the model as not
        /// user-invoked.
        /// </summary>
        public bool SupressDocumentBehaviour { get; set; }

        /// <summary>
        /// Setting this to false collapses the status bar, so it also gives up its layout space.
        /// </summary>
        public bool ShowStatusBar
        {
            get { return status.Visibility == Visibility.Visible; }
            set { status.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        private void GetCurrentCell(GetCurrentCellMessage message)
        {
            var model = message.Model;
            var binded = _bindedModel;
        }

        private void OnCanExecutePaste(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void OnExecutedPaste(object sender, ExecutedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only the control bound to the message's model moves. It sets the current row first so
        /// that the scroll targets the new row.
        /// </summary>
        private void HandleGoToRow(GoToRowMessage message)
        {
            if (message.Model != _bindedModel)
                return;
            this.grid.CurrentRow = message.Row;
            grid.ScrollCurrentCellIntoView();
        }

        private void HandleClosedSearchMessage(ClosedSearchMessage message)
        {
            var model = message.Model;
            var binded = _bindedModel;
        }

        /// <summary>
        /// The order matters here. The old model must be unsubscribed and closed before LoadData
        /// overwrites _bindedModel; otherwise the handler would stay attached to it and it would
        /// never be closed. The new model is subscribed and opened only after the grid has it.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property.Name == "DataContext")
            {
                if (_bindedModel != null)
                {
                    _bindedModel.PropertyChanged -= _bindedModel_PropertyChanged;
                    _bindedModel.Close();
                }
                LoadData();
                if (_bindedModel != null)
                {
                    _bindedModel.PropertyChanged += _bindedModel_PropertyChanged;
                    _bindedModel.Open();
                }
                
            }
        }

        /// <summary>
        /// Sort changes refresh the sort icons. A Display change rebinds through LoadData, which
        /// calls WantData again and reassigns grid.Model. IsActive turning true schedules work at
        /// idle priority.
        /// </summary>
        void _bindedModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TableDataViewModelBase.CurrentSort))
            {
                SyncSortIcons();
            }
            if (e.PropertyName == nameof(TableDataViewModelBase.Display))
            {
                LoadData();
            }

            if (e.PropertyName == "IsActive" && _bindedModel != null && _bindedModel.IsActive)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action) (() =>
                {
                    var doc = MainWindowModel.Instance.ActiveDocument;
                    var binded = _bindedModel;
                }));
            }
        }

        /// <summary>
        /// Invalidates every column header of the bound model so the grid redraws its filter icons.
        /// </summary>
        private void ResetFilterIcons(ResetFilterIconsMessage obj)
        {
            if (obj.Model != _bindedModel)
                return;
            for (var i = 0; i < Model.ColumnCount; i++)
                this.grid.InvalidateColumnHeader(i);
        }

        /// <summary>
        /// The binding order is: record the bound model, ask it for data, hand it to the grid, then
        /// sync the icons. A null DataContext gives the grid a null model and skips WantData.
        /// </summary>
        private void LoadData()
        {
            _bindedModel = Model;
            if (Model != null)
                Model.WantData();
            grid.Model = Model;

            SyncSortIcons();
        }

        private void colModel_ColumnFrozenChanged(DisplayColumnModel model, bool value)
        {
            // Any change to a column's frozen state is reported to the model as a column
            // arrangement change; the arguments are not looked at.
            Model.NotifyColumnArrangeChanged();
        }

        /// <summary>
        /// Fills the message's list with the column manager selection of the control that shows the
        /// requested model. The cast expects every selected item to be a DisplayColumnModel.
        /// </summary>
        private void HandleGetColumnManagerSelectedColumns(GetColumnManagerSelectedColumns obj)
        {
            if (obj.Model != Model)
                return;

            foreach (var sel in lbxColumns.SelectedItems)
                obj.SelectedColumns.Add((DisplayColumnModel)sel);
        }

        private void SyncSortIcons()
        {
        }

        /// <summary>
        /// Null when DataContext is missing or is not a TableDataViewModelBase.
        /// </summary>
        private TableDataViewModelBase Model { get { return this.DataContext as TableDataViewModelBase; } }

        /// <summary>
        /// The click is marked handled at once, but the menu opens later at idle priority. Setting
        /// IsOpen to false first lets a menu that is already open for another column reopen under
        /// the newly clicked header. The header rectangle with Bottom placement drops the menu
        /// directly below that column.
        /// </summary>
        private void grid_columnClick(object arg1, ColumnClickEventArgs arg2)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
            {
                var cm = (ContextMenu)Resources["menuColumn"]; 
                cm.IsOpen = false;
                cm.DataContext = Model.DisplayColumns[arg2.Column];
                cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                cm.PlacementRectangle = this.grid.GetColumnHeaderRectangle(arg2.Column);
                cm.IsOpen = true;

            }));
            arg2.Handled = true;
        }

        /// <summary>
        /// Clears PlacementTarget, refreshes the sort icons and applies any filter edits made in
        /// the menu. It then removes the focus handlers that ContextMenu_Opened attached, so they
        /// do not pile up across repeated openings.
        /// </summary>
        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            var cm = (ContextMenu)Resources["menuColumn"];
            cm.PlacementTarget = null;
            SyncSortIcons();
            Model.UpdateIfChangedFilters();
            foreach (FrameworkElement item in ((ContextMenu)sender).Items)
            {
                var menuItem = item as MenuItem;
                if (menuItem != null)
                {
                    menuItem.PreviewGotKeyboardFocus -= menuItem_PreviewGotKeyboardFocus;
                }
            }
        }

        /// <summary>
        /// Pushes the grid's current cell coordinates and selection to the model. The second
        /// SetSelection argument is true only when the user caused the change and
        /// SupressDocumentBehaviour is off.
        /// </summary>
        private async void grid_SelectedCellsChanged(object sender, FastWpfGrid.SelectionChangedEventArgs e)
        {
            TableDataViewModelBase model = Model;
            if (model == null)
                return;
            var cell = this.grid.CurrentModelCell;
            model.CurrentRow = cell.Row;
            model.CurrentColumn = cell.Column;
            model.SetSelection(this.grid, !SupressDocumentBehaviour && e.IsInvokedByUser);
        }

        /// <summary>
        /// Swallowing the focus change keeps menu items from taking keyboard focus while the menu
        /// is open.
        /// </summary>
        void menuItem_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// The submenu is emptied and hidden first, so it stays hidden unless the column maps to a
        /// table column that references another table. It then gets one item per column of the
        /// referenced table, checked where the name matches the representative column. Its header
        /// reads "Lookup: &lt;name&gt;" or "Set lookup column" when no representative column
        /// exists.
        /// </summary>
        void FillColumnItems(MenuItem mnuSetLookup, DisplayColumnModel colmodel)
        {
            mnuSetLookup.Items.Clear();
            mnuSetLookup.Visibility = Visibility.Collapsed;
            if (colmodel == null)
                return;
            if (colmodel.Column == null)
                return;
            if (colmodel.Column.TableColumn == null)
                return;
            
            var datamodel = DatabaseProject.Instance;
            var referencedTable = datamodel.FindTableReferencedBy(colmodel.Column.TableColumn);
            if (referencedTable == null)
                return;
            var selectedColumn = datamodel.GetRepresentativeColumn(referencedTable);
            mnuSetLookup.Visibility = Visibility.Visible;
            mnuSetLookup.Header = new TextBlock() { Text = selectedColumn == null ? "Set lookup column" : "Lookup: " + selectedColumn.Name };
            foreach (var col in referencedTable.Columns)
            {
                // Tag carries the column app object so item_Click can recover which column was
                // picked.
                var item = new MenuItem() { IsChecked = selectedColumn != null && selectedColumn.Name == col.Name, Header = new TextBlock() { Text = col.Name }, Tag = new TableColumnAppObject(col) };
                item.Click += item_Click;
                mnuSetLookup.Items.Add(item);
            }
        }

        /// <summary>
        /// Makes the clicked column the representation of its owning table in the project, then
        /// redisplays so the grid shows the new lookup values.
        /// </summary>
        void item_Click(object sender, RoutedEventArgs e)
        {
            var colAO = (TableColumnAppObject)((MenuItem)sender).Tag;
            var table = new TableAppObject(colAO.Column.OwnerTable);
            DatabaseProject.Instance.SetRepresentation(table, colAO);
            Model.Redisplay();
        }

        /// <summary>
        /// Attaches the focus handlers that ContextMenu_Closed later removes. It then rebuilds the
        /// lookup submenu for the column in the menu's DataContext, which grid_columnClick or
        /// lbxColumnsMenuOpening set.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = (ContextMenu)sender;
            foreach (FrameworkElement item in cm.Items)
            {
                var menuItem = item as MenuItem;
                if (menuItem != null)
                {
                    menuItem.PreviewGotKeyboardFocus += menuItem_PreviewGotKeyboardFocus;
                }
            }

            var mnuSetLookup = WpfTools.FindMenuItem(cm.Items, "mnuSetLookup");
            if (mnuSetLookup != null)
            {
                var colmodel = cm.DataContext as DisplayColumnModel;
                FillColumnItems(mnuSetLookup, colmodel);
            }
        }

        private void grid_KeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Depth-first search that tests each child before descending into it and returns the first
        /// match in that order. It returns null when obj is null or nothing matches.
        /// </summary>
        private static TChildItem FindVisualChild<TChildItem>(DependencyObject obj)
            where TChildItem : DependencyObject
        {
            if (obj == null) return null;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);

                if (child != null && child is TChildItem)
                    return (TChildItem)child;

                var childOfChild = FindVisualChild<TChildItem>(child);

                if (childOfChild != null)
                    return childOfChild;
            }

            return null;
        }

        private void grid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // The editing element is expected to be a ContentPresenter; any other type passes
            // null, so nothing is found and nothing happens.
            var textbox = FindVisualChild<TextBox>(e.EditingElement as ContentPresenter);
            if (textbox != null)
            {
                textbox.Focus();
                if (_setEditingText != null)
                {
                    textbox.Text = _setEditingText;
                    textbox.SelectionStart = _setEditingText.Length;
                }
                else
                {
                    textbox.SelectAll();
                }
            }
        }

        private void grid_TextInput_1(object sender, TextCompositionEventArgs e)
        {
        }

        public event EventHandler GridFocused;

        private void grid_GotFocus(object sender, RoutedEventArgs e)
        {
            if (GridFocused != null)
                GridFocused(sender, e);
        }

        private void dateEditor_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void tbxFilter_KeyUp(object sender, KeyEventArgs e)
        {
            // F1 in the filter box opens the filtering help topic.
            if (e.Key == Key.F1)
                HelpSystem.OpenHelp(HelpTopic.Filtering);
        }

        private void mnuOpening(object sender, ContextMenuEventArgs e)
        {
            ContextMenuActionDispatcher.ContextMenuOpening();
        }

        private void mnuClosing(object sender, ContextMenuEventArgs e)
        {
            ContextMenuActionDispatcher.ContextMenuClosing();
        }




        /// <summary>
        /// Enter pushes the typed SQL filter to the binding source right away. Escape clears the
        /// text and pushes the empty filter.
        /// </summary>
        private void cbxSqlFilter_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var be = this.cbxSqlFilter.GetBindingExpression(ComboBox.TextProperty);
                be.UpdateSource();
            }
            if (e.Key == Key.Escape)
            {
                this.cbxSqlFilter.Text = "";
                var be = this.cbxSqlFilter.GetBindingExpression(ComboBox.TextProperty);
                be.UpdateSource();
            }
        }

        /// <summary>
        /// With exactly one column selected, the grid scrolls horizontally to that column's display
        /// index, leaving the row unchanged. Column highlights are refreshed in every case.
        /// </summary>
        private void lbxColumnsSelected(object sender, RoutedEventArgs e)
        {
            if(lbxColumns.SelectedItems.Count == 1)
            {
                var dispCol = (DisplayColumnModel) lbxColumns.SelectedItems[0];
                grid.ScrollModelIntoView(new FastGridCellAddress(null, dispCol.Column.DisplayIndex, false));
            }
            InvalidateSelectedColumns();
        }

        /// <summary>
        /// This command handler toggles the column manager's visibility.
        /// </summary>
        private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (Model != null)
            {
                Model.ToggleColumnManagerVisibility();
            }
        }

        private void lbxColumnsFocusChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            InvalidateSelectedColumns();
        }

        /// <summary>
        /// Highlights the display indices of the selected columns only while the column list has
        /// keyboard focus. Otherwise it sends an empty set, which clears the highlights. Columns
        /// without a DisplayIndex are skipped.
        /// </summary>
        void InvalidateSelectedColumns()
        {
            if (Model == null)
                return;
            var highlited = new HashSet<int>();
            if (lbxColumns.IsKeyboardFocusWithin)
            {
                foreach (DisplayColumnModel col in this.lbxColumns.SelectedItems)
                {
                    if (col.Column.DisplayIndex.HasValue)
                        highlited.Add(col.Column.DisplayIndex.Value);
                }
            }
            Model.SetHighlightedColumns(highlited);
        }

        /// <summary>
        /// Walks up the visual tree, starting with the element itself, to the first Control and
        /// returns its DataContext. It returns null if there is no such Control.
        /// </summary>
        private object GetDataContext(DependencyObject element)
        {
            object ret = null;
            while (element != null)
            {
                Control control = element as Control;
                if (control != null)
                {
                    ret = control.DataContext;
                    break;
                }
                element = VisualTreeHelper.GetParent(element);
            }

            return ret;
        }

        /// <summary>
        /// Points the shared column menu at the list item under the mouse, so ContextMenu_Opened
        /// builds the lookup submenu for that column.
        /// </summary>
        private void lbxColumnsMenuOpening(object sender, ContextMenuEventArgs e)
        {
            ContextMenu menu = (ContextMenu) Resources["menuColumn"];
            object contextObj = GetDataContext(e.OriginalSource as DependencyObject);
            menu.DataContext = contextObj;
        }

        private void grid_ScrolledModelRows(object sender, EventArgs e)
        {
            TableDataViewModelBase model = Model;
            if (model == null)
                return;
            // The model is captured when the scroll happens, and page unloading is deferred until
            // the application is idle rather than run inside the scroll handler.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(model.UnloadNotNeccessaryPages));
        }

        private void tbxFilterTextKeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the filter text box redisplays the model, provided a model is present.
            if (e.Key == Key.Return && Model != null)
            {
                Model.Redisplay();
            }
        }
    }
}
