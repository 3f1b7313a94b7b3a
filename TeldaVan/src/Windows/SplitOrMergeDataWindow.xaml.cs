/*
 * Dialog whose layout and data live in its XAML and DataContext; clicking OK closes it with
 * DialogResult true for the caller to act on.
 */
namespace TeldaVan.Windows
{
    using System.Windows;
    using System.Windows.Controls;
    using TeldaVan.Themes;

    /// <summary>
    /// Interaction logic for SplitOrMergeDataWindow.xaml
    /// </summary>
    public partial class SplitOrMergeDataWindow : WindowBase
    {
        public SplitOrMergeDataWindow()
        {
            InitializeComponent();
        }

        void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
