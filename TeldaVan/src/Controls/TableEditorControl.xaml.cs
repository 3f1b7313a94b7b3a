/*
 * Code-behind for a table editor bound to a TableEditorViewModel. At construction it fills the
 * combo-box columns for referenced table, foreign-key actions and object type, and subscribes to
 * GoToAddedRowMessage so focus can jump to a newly added row. grid_textInput and cbxGotFoxus share
 * _pressText: a key typed on an idle data type or length cell starts an edit, and that character
 * becomes the text of the combo box that then gets focus. The list box handlers copy selections
 * into Model.SelectedKey or run its commands, and grid_beginningEdit locks cells of computed
 * columns and disabled length or scale fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TeldaVan.Core.TableEditor;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Логика взаимодействия для TableEditorControl.xaml
    /// </summary>
    public partial class TableEditorControl : UserControl
    {
        /// <summary>
        /// Holds the text typed on a cell before its edit started; grid_textInput sets it, and
        /// cbxGotFoxus consumes and clears it, so null means nothing is pending.
        /// </summary>
        string _pressText;

        public TableEditorControl()
        {
            InitializeComponent();

            // The handler reads Model, so it does nothing until DataContext is a
            // TableEditorViewModel.
            Messenger.Default.Register<GoToAddedRowMessage>(this, HandleGoToLastRow);

            // Reference table choices are read once, at construction, from
            // DatabaseConnection.CurrentStructure, as each table's FullName converted to a string.
            colRefTable.ItemsSource = DatabaseConnection.CurrentStructure.Tables.Select(t => t.FullName.ToString()).ToList();
            // Each action column gets its own list, because GetFkActions builds a new one on every
            // call.
            colOnDelete.ItemsSource = GetFkActions();
            colOnUpdate.ItemsSource = GetFkActions();
            colObjectType.ItemsSource = TableEditorViewModel.GetObjectTypes();
        }

        /// <summary>
        /// Returns a new list of the four ForeignKeyAction values offered for on-delete and
        /// on-update, boxed as object.
        /// </summary>
        private List<object> GetFkActions()
        {
            return new List<object>()                
            { 
                ForeignKeyAction.NoAction,
                ForeignKeyAction.Cascade,
                ForeignKeyAction.SetDefault,
                ForeignKeyAction.SetNull
            };
        }

        /// <summary>
        /// Null when DataContext is not a TableEditorViewModel; the list box handlers below
        /// dereference it directly, so they assume it is set.
        /// </summary>
        public TableEditorViewModel Model
        {
            get
            {
                return DataContext as TableEditorViewModel;
            }
        }

        private void HandleGoToLastRow(GoToAddedRowMessage obj)
        {
            if (Model == null) return;

            // The match is by reference, so only a message carrying this very Columns collection
            // instance moves focus.
            if (obj.ItemsSource == Model.Columns)
            {
                gridColumns.MoveFocus(new TraversalRequest(FocusNavigationDirection.Last));
                gridColumns.DispatchFocus();
            }

            if (obj.ItemsSource == Model.Columns)
            {
                gridFks.MoveFocus(new TraversalRequest(FocusNavigationDirection.Last));
                gridFks.DispatchFocus();
            }
        }

        // нажатие клавиши при фокусе на ячейке - заменяем на первый введенный символ
        private void cbxGotFoxus(object sender, RoutedEventArgs e)
        {
            // Acts only right after grid_textInput has started an edit from a keystroke; other
            // focus arrivals leave the combo box text alone.
            if (_pressText != null)
            {
                TextBox tbx = (sender as ComboBox).GetVisualChild<TextBox>();
                // The typed character replaces the text and the caret goes after it; for example,
                // typing "i" gives Text "i" with SelectionStart 1, so further typing appends.
                tbx.Text = _pressText;
                tbx.SelectionStart = _pressText.Length;
                // Cleared so that a later focus on the combo box does not apply the character
                // again.
                _pressText = null;
            }
        }

        // При загрузке combobox'a задаем фокус
        private void cbxLoaded(object sender, RoutedEventArgs e)
        {
            (sender as ComboBox).Focus();
        }

        private void grid_textInput(object sender, TextCompositionEventArgs e)
        {
            // Only a keystroke whose source is the DataGridCell itself, meaning the cell is not
            // yet editing, in the data type or length column is captured.
            if ((gridColumns.CurrentColumn == colDataType ||
                gridColumns.CurrentColumn == colLength) && e.OriginalSource is DataGridCell)
            {
                _pressText = e.Text;
                // If BeginEdit fails, for example when grid_beginningEdit cancels it for a
                // computed column, the pending text is dropped so it cannot leak into a later
                // edit.
                if (!gridColumns.BeginEdit())
                    _pressText = null;
            }
        }

        private void lbxColumns_Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (Model.SelectedKey == null) return;

            // Replaces the whole list on every selection change, converting each selected item
            // with ToString.
            Model.SelectedKey.SelectedColumns = lbxColumns.SelectedItems.Cast<object>().Select(x => x.ToString()).ToList();
        }

        private void lbxColumns_DblClick(object sender, MouseButtonEventArgs e)
        {
            if (Model.SelectedKey == null) return;

            Model.SelectedKey.AddColumnCommand.Execute(null);
        }

        private void lbxKeyColumns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Model.SelectedKey == null) return;

            // The cast requires every item in lbxKeyColumns to be an IndexOrKeyColumnEditor; the
            // whole selection replaces SelectedKeyColumns.
            Model.SelectedKey.SelectedKeyColumns = lbxKeyColumns.SelectedItems.Cast<IndexOrKeyColumnEditor>().Select(x => x).ToList();
        }

        private void lbxKeyColumns_DblClick(object sender, MouseButtonEventArgs e)
        {
            if (Model.SelectedKey == null) return;

            Model.SelectedKey.RemoveColumnCommand.Execute(null);
        }

        // Запрет редактирования вычисляемых столбцов. За исключением столбца с именем.
        private void grid_beginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // The three checks are independent and only ever set Cancel to true, so any one of
            // them blocks the edit; for example, a computed row can still be renamed, but its
            // Length cell stays locked.
            ColumnInfoEditor ci = (ColumnInfoEditor)e.Row.Item;
            // Columns are matched by header text, so changing a header in XAML changes which cells
            // are locked.
            if (ci.IsComputed && e.Column.Header.ToString() != "Name")
            {
                e.Cancel = true;
            }
            if (e.Column.Header.ToString() == "Length" && !ci.IsLengthEnabled)
            {
                e.Cancel = true;
            }
            if (e.Column.Header.ToString() == "Scale" && !ci.IsScaleEnabled)
            {
                e.Cancel = true;
            }
        }
    }
}
