/*
 * Natural join dialog: OK closes it with DialogResult true, and Cancel only closes it, so a
 * ShowDialog caller receives false.
 */
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Windows
{
   /// <summary>
   /// Логика взаимодействия для NaturalJoinWindow.xaml
   /// </summary>
   public partial class NaturalJoinWindow : Window
   {
      public NaturalJoinWindow()
      {
         InitializeComponent();
      }

      private void btnOk_Click(object sender, RoutedEventArgs e)
      {
         this.DialogResult = true;
         this.Close();
      }

      /// <summary>
      /// DialogResult stays unset here, which a modal caller sees as false.
      /// </summary>
      private void btnCancel_Click(object sender, RoutedEventArgs e)
      {
         Close();
      }
   }
}
