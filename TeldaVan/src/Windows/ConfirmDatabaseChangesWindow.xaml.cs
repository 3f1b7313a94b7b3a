/*
 * Shows SQL text in an editor together with a connection label and an optional warning border. The
 * user either confirms with OK or takes the SQL into a new SQL window instead.
 */
namespace TeldaVan.Windows
{
    using System.Windows;
    using System.Windows.Controls;
    using TeldaVan.Themes;
    using TeldaVan.Core.MainWindow;
    using TeldaVan.Core.ProjectItems;

    /// <summary>
    /// Interaction logic for ConfirmDatabaseChangesWindow.xaml
    /// </summary>
    public partial class ConfirmDatabaseChangesWindow : WindowBase
    {
        public ConfirmDatabaseChangesWindow()
        {
            InitializeComponent();
        }

        public string SqlText
        {
            get
            {
                return textEditor.Document.Text;
            }
            set
            {
                // A null value becomes empty text.
                textEditor.Document.Text = value ?? "";
            }
        }

        void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        void btnEditSql_Click(object sender, RoutedEventArgs e)
        {
            // The editor's current text is passed, so edits made in this dialog carry over to the
            // new window.
            MainWindowModel.Instance.NewSqlWindow(textEditor.Document.Text, null, false, null, true, false);
            // Closing with false tells the caller the changes were not confirmed here.
            this.DialogResult = false;
            Close();
        }

        public object ConnectionLabel
        {
            get
            {
                return labConnection.Content;
            }
            set
            {
                labConnection.Content = value;
            }
        }

        public bool ConnectionWarning
        {
            get
            {
                return borderConnection.Visibility == Visibility.Visible;
            }
            set
            {
                // Hidden rather than Collapsed, so the border keeps its layout space when the
                // warning is off.
                borderConnection.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }
}
