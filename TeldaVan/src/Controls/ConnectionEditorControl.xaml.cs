using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core.Project;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Edits a new server connection (server, authentication, login, password); the backstage's
    /// "Connect to server" page adds Connection to the project.
    /// </summary>
    public partial class ConnectionEditorControl : UserControl
    {
        public ConnectionEditorControl()
        {
            InitializeComponent();
            Connection = new StoredConnection();
            layoutRoot.DataContext = Connection;
        }

        public StoredConnection Connection { get; private set; }

        /// <summary>
        /// A PasswordBox cannot be bound, so its text is copied on every change.
        /// </summary>
        private void tbxPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Connection.Password = tbxPassword.Password;
        }
    }
}
