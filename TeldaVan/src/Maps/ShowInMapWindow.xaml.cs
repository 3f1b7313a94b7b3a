/*
 * Window with two buttons: the first sets DialogResult to true and closes, so ShowDialog returns
 * true, while the second closes without setting a result, so ShowDialog returns false.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;

namespace TeldaVan.Maps
{
    /// <summary>
    /// Interaction logic for ShowInMapWindow.xaml
    /// </summary>
    public partial class ShowInMapWindow : Window
    {
        public ShowInMapWindow()
        {
            InitializeComponent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
