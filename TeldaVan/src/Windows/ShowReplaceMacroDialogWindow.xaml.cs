/*
 * Dialog whose OK button closes it with DialogResult true; closing it any other way makes
 * ShowDialog return false.
 */
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Windows
{
	/// <summary>
	/// Логика взаимодействия для ShowReplaceMacroDialogWindow.xaml
	/// </summary>
	public partial class ShowReplaceMacroDialogWindow
	{
		public ShowReplaceMacroDialogWindow()
		{
			InitializeComponent();
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}
	}
}
