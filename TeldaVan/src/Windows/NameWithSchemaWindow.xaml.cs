/*
 * Prompt for a name value; OK closes it with DialogResult true, and the text box contents are
 * selected once loading finishes so typing replaces them.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Logique d'interaction pour NameWithSchemaWindow.xaml
    /// </summary>
    public partial class NameWithSchemaWindow 
    {
        public NameWithSchemaWindow()
        {
            InitializeComponent();
            // ApplicationIdle defers SelectAll until loading and layout are done; calling it
            // directly here would run before the box is shown.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => tbxValue.SelectAll()));
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
