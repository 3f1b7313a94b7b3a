using System;
using System.ComponentModel;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Messages;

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
            Messenger.Default.Register<SelectDatabaseTab>(this, HandleSelectDatabaseTab);
        }

        public MainWindowModel MainWindowModel
        {
            get { return MainWindowModel.Instance; }
        }

        /// <summary>
        /// Once a project is created or opened, the backstage gives way to the ribbon's first tab.
        /// </summary>
        void HandleSelectDatabaseTab(SelectDatabaseTab msg)
        {
            MainWindowModel.BackstageVisible = false;
            ribbonMenu.ribbon.SelectedTabIndex = 0;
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
