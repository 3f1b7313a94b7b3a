/*
 * Save-workspace prompt: the first button closes without a result, so ShowDialog returns false,
 * and the second sets DialogResult true before closing.
 */
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Логика взаимодействия для SaveWorkspaceWindow.xaml
    /// </summary>
    public partial class SaveWorkspaceWindow 
    {
        public SaveWorkspaceWindow()
        {
            InitializeComponent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }


    }


}
