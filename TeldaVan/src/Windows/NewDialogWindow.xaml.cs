/*
 * Two-button dialog: OK sets DialogResult true before closing, and Cancel only closes, so
 * ShowDialog returns false.
 */
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Windows
{
   /// <summary>
   /// Логика взаимодействия для NewDialogWindow.xaml
   /// </summary>
   public partial class NewDialogWindow 
   {
      public NewDialogWindow()
      {
         InitializeComponent();
      }

      private void btnOk_Click(object sender, RoutedEventArgs e)
      {
         DialogResult = true;
         Close();
      }

      private void btnCancel_Click(object sender, RoutedEventArgs e)
      {
         Close();
      }
   }
}
