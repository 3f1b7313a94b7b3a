/*
 * Confirmation dialog for restoring a table backup; OK closes it with DialogResult true, and any
 * other close returns false.
 */
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Windows
{
	/// <summary>
	/// Логика взаимодействия для RestoreTableBackupWindow.xaml
	/// </summary>
	public partial class RestoreTableBackupWindow
	{
		public RestoreTableBackupWindow()
		{
			this.InitializeComponent();
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}
	}
}
