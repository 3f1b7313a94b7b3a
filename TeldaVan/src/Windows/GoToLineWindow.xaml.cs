/*
 * Dialog for entering a line number; OK closes it with DialogResult true, and any other close
 * makes ShowDialog return false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Logique d'interaction pour GoToLineWindow.xaml
    /// </summary>
    public partial class GoToLineWindow 
    {
        public GoToLineWindow()
        {
            InitializeComponent();
            // Selection is queued at ApplicationIdle so it runs after the window has loaded,
            // letting typing replace the existing text.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(tbxLineNumber.SelectAll));
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
