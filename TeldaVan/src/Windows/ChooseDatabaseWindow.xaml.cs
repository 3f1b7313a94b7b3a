/*
 * OK accepts the dialog only when the model has a database selected; without one, the click leaves
 * the window open.
 */
using System.Windows;
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Picks one database from the connection tree (ChooseDatabaseDialogModel.SelectedDatabase).
    /// </summary>
    public partial class ChooseDatabaseWindow : Themes.WindowBase
    {
        public ChooseDatabaseWindow()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // DataContext must be a ChooseDatabaseDialogModel, or the cast throws.
            if (((ChooseDatabaseDialogModel)DataContext).SelectedDatabase == null)
                return;
            DialogResult = true;
            Close();
        }
    }
}
