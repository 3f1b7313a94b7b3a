/*
 * Asks the user for a text value under a message label and returns it through Value, with
 * DialogResult set to true only when OK is clicked.
 */
using System;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Interaction logic for InputBoxWindow.xaml
    /// </summary>
    public partial class InputBoxWindow : Themes.WindowBase
    {
        public InputBoxWindow()
        {
            InitializeComponent();
            // Selection is deferred until the application is idle, after the caller has had a
            // chance to set Value, so the preset text comes up fully selected.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                tbxValue.SelectAll();
            }));
        }

        private void btnOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

        public string Message
        {
            get
            {
                return this.labMessage.Content.ToString();
            }
            set
            {
                this.labMessage.Content = value;
            }
        }

        public string Value
        {
            get
            {
                return this.tbxValue.Text;
            }
            set
            {
                tbxValue.Text = value ?? "";
            }
        }
    }
}
