/*
 * Shows a single diagnostic console window that owns a DiagnosticConsoleModel. The window is kept
 * in the static Instance, so ShowDiagnostics reuses an open window instead of creating another.
 * Each change to the model's message list scrolls the list box to its end, and closing the window
 * clears Instance and disposes the model.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TeldaVan.Core.ContentModels;
using System;

namespace TeldaVan.Windows
{
    public partial class DiagnosticConsoleWindow : Window
    {

        public static DiagnosticConsoleWindow Instance;
        private DiagnosticConsoleModel _model;

        public DiagnosticConsoleWindow()
        {
            InitializeComponent();
            _model = new DiagnosticConsoleModel();
            this.DataContext = _model;
            _model.Messages.CollectionChanged += Messages_CollectionChanged;
        }    
       

        void Messages_CollectionChanged (object sender, NotifyCollectionChangedEventArgs e)
        {
            // Reaches the ScrollViewer through the list box template, first the Border and then
            // the ScrollViewer. Before the template is applied there are no children, so the
            // scroll is skipped.
            if (VisualTreeHelper.GetChildrenCount(lbxMessages) > 0)
            {
                var border = (Border)VisualTreeHelper.GetChild(lbxMessages, 0);
                var scroll = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);
                scroll.ScrollToBottom();
            }
        }

        public static void ShowDiagnostics()
        {
            if (Instance == null)
            {
                Instance = new DiagnosticConsoleWindow();
            }
            Instance.Show();
        }

        private void windowClosed(object sender, EventArgs e)
        {
            // Clearing Instance lets the next ShowDiagnostics create a new window, because a
            // closed WPF Window cannot be shown again.
            Instance = null;
            this._model.Dispose();
            this._model = null;
        }

    }
}
