/*
 * A dialog for editing several databases. OK sets DialogResult to true before closing, while
 * Cancel only closes, so ShowDialog returns false.
 */
using System.Windows;

namespace TeldaVan.Windows
{
    public partial class EditMultiDatabaseWindow : Themes.WindowBase
    {
        public EditMultiDatabaseWindow()
        {
            InitializeComponent();
        }

        private void btnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void btnCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
