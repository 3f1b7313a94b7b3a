/*
 * Modeless search window kept to one instance at a time. ShowModel closes any open window, then
 * shows a new one owned by the main window and bound to the given SearchDataDialogModel. Closing
 * tells that model's table that the search ended, and each activation focuses and selects a text
 * box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Utility;
using TeldaVan.MainWin;

namespace TeldaVan.Windows
{
	/// <summary>
	/// Логика взаимодействия для SearchDataWindow.xaml
	/// </summary>
	public partial class SearchDataWindow
	{
		/// <summary>
		/// Holds the window currently shown; ShowModel sets it, and the Closed handler attached
		/// there clears it.
		/// </summary>
		private static SearchDataWindow _instance;
		private TextBox _firstTextBox;

		public SearchDataWindow()
		{
			InitializeComponent();
			Closed += SearchDataWindow_Closed;
		}

		/// <summary>
		/// Also runs when ShowModel replaces this window, so the old table model gets ClosedSearch
		/// before the new window is shown.
		/// </summary>
		private void SearchDataWindow_Closed(object sender, EventArgs e)
		{
			((SearchDataDialogModel)DataContext).TableModel.ClosedSearch();
		}

		public static void ShowModel(SearchDataDialogModel searchDataModel)
		{
			if (_instance != null)
			{
				_instance.Close();
				_instance = null;
			}

			_instance = new SearchDataWindow();
			_instance.Owner = MainWindow.Instance;
			// Clearing it here covers a close by the user, so the next ShowModel call does not
			// close a window that is already closed.
			_instance.Closed += (a, b) => _instance = null;
			

			// DataContext is set before Show so bindings, and the Closed handler's cast, see the
			// model.
			_instance.DataContext = searchDataModel;
			_instance.Show();

		}

		private void windowKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
			}
		}

		private void windowActivated(object sender, EventArgs e)
		{
			// Runs on every activation, so returning to the window selects the search text again,
			// ready to be replaced.
			var box = WpfTools.GetVisualChild<TextBox>(this);
			if (box != null)
			{
				box.Focus();
				box.SelectAll();
			}
		}
	}
}
