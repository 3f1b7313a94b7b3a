/*
 * A dialog that exposes a text editor's contents as SqlText, storing null as an empty string.
 * Clicking OK makes ShowDialog return true.
 */
using System.Windows.Controls;
using System.Windows;


namespace TeldaVan.Windows
{
    public partial class EditSqlWindow : Themes.WindowBase
    {
        public string SqlText
        {
            get { return textEditor.Document.Text; }
            set { textEditor.Document.Text = value ?? ""; }
        }

        public EditSqlWindow()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult ends a modal ShowDialog with true.
            DialogResult = true;
            Close();
        }
    }
}
