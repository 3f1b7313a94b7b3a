using System.Windows;
using TeldaVan.Core;
using TeldaVan.Core.Project;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Edits a server connection (server, authentication, login, password, database, display
    /// name) in place; the caller clones the connection first when it must survive a cancel.
    /// </summary>
    public partial class ConnectionWindow : Themes.WindowBase
    {
        public ConnectionWindow(StoredConnection connection)
        {
            InitializeComponent();
            Connection = connection;
            DataContext = connection;
            tbxPassword.Password = connection.Password ?? "";
            if (connection.HideDatabaseSelector)
            {
                labDatabase.Visibility = Visibility.Collapsed;
                cbxDatabase.Visibility = Visibility.Collapsed;
            }
            if (connection.HideDisplayName)
            {
                labDisplayName.Visibility = Visibility.Collapsed;
                tbxDisplayName.Visibility = Visibility.Collapsed;
            }
        }

        public StoredConnection Connection { get; private set; }

        /// <summary>
        /// A PasswordBox cannot be bound, so its text is copied on every change.
        /// </summary>
        private void tbxPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Connection.Password = tbxPassword.Password;
        }

        /// <summary>
        /// Lists the server's databases each time the list opens, so changed login data counts.
        /// </summary>
        private void cbxDatabase_DropDownOpened(object sender, System.EventArgs e)
        {
            var text = cbxDatabase.Text;
            cbxDatabase.ItemsSource = Connection.LoadDatabaseNames();
            cbxDatabase.Text = text;
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            var error = Connection.CheckConnection(!string.IsNullOrEmpty(Connection.Database));
            if (error == null)
                Injecting.Dialog.Info("Connection succeeded");
            else
                Injecting.Dialog.Error(error);
        }

        /// <summary>
        /// OK is the default button, so Enter can close the window while the database box still
        /// has the focus: its text is written before closing.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            cbxDatabase.GetBindingExpression(System.Windows.Controls.ComboBox.TextProperty).UpdateSource();
            DialogResult = true;
            Close();
        }
    }
}
