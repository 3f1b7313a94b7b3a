/*
 * Dialog whose content is defined by its XAML and DataContext; the only code here closes it with
 * DialogResult true when OK is clicked.
 */
namespace TeldaVan.Windows
{
    using System.Windows;
    using System.Windows.Controls;
    using TeldaVan.Themes;

    /// <summary>
    /// Interaction logic for CustomAutoFilterWindow.xaml
    /// </summary>
    public partial class CustomAutoFilterWindow : WindowBase
    {
        public CustomAutoFilterWindow()
        {
            InitializeComponent();
        }

        void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

    }
}
