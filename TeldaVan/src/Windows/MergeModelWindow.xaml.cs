/*
 * Dialog whose content and data come from its XAML and DataContext. OK closes with DialogResult
 * true, while Cancel closes without setting it, so ShowDialog returns false.
 */
namespace TeldaVan.Windows
{
    using System.Windows;
    using System.Windows.Controls;
    using TeldaVan.Themes;
    using DbShell.Common;
    using TeldaVan.Core;
    using TeldaVan.Core.ProjectItems;

    /// <summary>
    /// Interaction logic for MergeModelWindow.xaml
    /// </summary>
    public partial class MergeModelWindow : WindowBase
    {
        public MergeModelWindow()
        {
            InitializeComponent();
        }

        void btnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        void btnCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
