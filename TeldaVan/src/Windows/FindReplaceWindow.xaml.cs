/*
 * Keeps at most one find/replace window open at a time, owned by the main window and bound to the
 * shared FindReplaceModel. Each GetInstance call retargets that model at the given editor and
 * marker service, whether the window is new or reused. Closing the window clears the instance and
 * tells the model that the search has ended.
 */
using TeldaVan.Core.Editors;
using System;
using System.Windows;
using System.Windows.Input;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Interaction logic for FindReplaceWindow.xaml
    /// </summary>
    public partial class FindReplaceWindow : Themes.WindowBase
    {
        private static FindReplaceWindow _instance = null;

        public static FindReplaceWindow GetInstance(ICSharpCode.AvalonEdit.TextEditor editor, ITextMarkerService markerService)
        {
            if (_instance == null)
            {
                _instance = new FindReplaceWindow();
                _instance.Owner = MainWin.MainWindow.Instance;
                // Clearing the reference on close makes the next GetInstance build a fresh window
                // rather than return a closed one.
                _instance.Closed += (a, b) =>
                {
                    _instance = null;
                };
            }
            FindReplaceModel.Instance.SetEditor(editor, markerService);
            return _instance;
        }

        public FindReplaceWindow()
        {
            InitializeComponent();
            DataContext = FindReplaceModel.Instance;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            FindReplaceModel.Instance.ClosedSearch();
        }

        public static FindReplaceWindow CurrentInstance
        {
            get {
                return _instance;
            }
        }
    }
}
