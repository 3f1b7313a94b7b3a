using System;
using System.ComponentModel;
using System.Windows;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.MainWin
{
    /// <summary>
    /// The program's main window: the ribbon, the docked tools and documents, and the status bar,
    /// all over MainWindowModel.Instance.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow Instance { get; private set; }

        public MainWindow()
        {
            Instance = this;
            InitializeComponent();
            DataContext = MainWindowModel;
        }

        public MainWindowModel MainWindowModel
        {
            get { return MainWindowModel.Instance; }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            MainWindowModel.DispatchAppActivate();
        }

        /// <summary>
        /// The layout and the open documents are saved first; then, as when closing a project, the
        /// user may keep the window open instead of losing changes or the documents' connections.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MainWindowModel.SaveGlobalWorkspace();
            if (!MainWindowModel.AllowCloseDocuments() || !MainWindowModel.AllowCloseConnection())
                e.Cancel = true;
        }

        /// <summary>
        /// Closes the documents, the connections and the project.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            MainWindowModel.DbProject = null;
        }
    }
}
