using System.Windows;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Shows the SQL that saving the change set runs (ConfirmSaveChangeSetDialogModel) and warns
    /// when it goes to another database than the current one.
    /// </summary>
    public partial class ConfirmSaveChangeSetWindow : Themes.WindowBase
    {
        public ConfirmSaveChangeSetWindow()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
