/*
 * Simple window whose only handler closes it from a button without setting DialogResult, so a
 * modal caller receives false.
 */
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Logique d'interaction pour ShowProcessWindow.xaml
    /// </summary>
    public partial class ShowProcessWindow 
    {
        public ShowProcessWindow()
        {
            InitializeComponent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
