/*
 * A modal text prompt in which a label shows Message and an AvalonEdit document holds Value. Value
 * stores null as an empty string, and clicking OK sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;

namespace TeldaVan.Windows
{
    public partial class EditTextWindow : Themes.WindowBase
    {
        private TextDocument _document;

        public EditTextWindow()
        {
            InitializeComponent();
            _document = new TextDocument();
            tbxEditor.Document = _document;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        public string Message
        {
            // Calls ToString on the label content, so reading Message throws while that content is
            // null.
            get { return labMessage.Content.ToString(); }
            set { labMessage.Content = value; }
        }

        public string Value
        {
            get { return _document.Text; }
            // The document created in the constructor is kept, and only its text is replaced.
            set { _document.Text = value ?? ""; }
        }       
    }
}
