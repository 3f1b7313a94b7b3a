/*
 * Code-behind for a model-sync view with three data grids, for objects, columns and keys. Each
 * grid's BeginningEdit handler cancels editing of that grid's check column when the row's
 * ModelSyncDiffItem has ActionType Unchanged, so unchanged rows cannot be checked or unchecked.
 */
using TeldaVan.Core.ModelSync;
using DbShell.Driver.Common.DbDiff;
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Логика взаимодействия для ModelSyncControl.xaml
    /// </summary>
    public partial class ModelSyncControl : UserControl
    {
        public ModelSyncControl()
        {
            InitializeComponent();
        }

        private void gridColumnsBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // The cast assumes every row item is a ModelSyncDiffItem; edits in any other column,
            // or on changed rows, go through untouched.
            if ((e.Column == colColumnChecked) &&
                (((ModelSyncDiffItem)e.Row.Item).ActionType == DbDiffActionType.Unchanged))
            {
                e.Cancel = true;
            }
        }

        private void gridMainBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if ((e.Column == colObjectChecked) &&
                (((ModelSyncDiffItem)e.Row.Item).ActionType == DbDiffActionType.Unchanged))
            {
                e.Cancel = true;
            }
        }

        private void gridKeysBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if ((e.Column == colCheckedKey) &&
                (((ModelSyncDiffItem)e.Row.Item).ActionType == DbDiffActionType.Unchanged))
            {
                e.Cancel = true;
            }
        }
    }
}
