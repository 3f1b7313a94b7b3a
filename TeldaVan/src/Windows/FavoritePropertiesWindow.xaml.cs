/*
 * A properties dialog whose only code is the button handler, which sets DialogResult to true and
 * closes so that ShowDialog reports acceptance.
 */
using System.Windows;
using TeldaVan.Themes;

namespace TeldaVan.Windows
{
    public partial class FavoritePropertiesWindow : WindowBase
    {
        public FavoritePropertiesWindow()
        {
            InitializeComponent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
