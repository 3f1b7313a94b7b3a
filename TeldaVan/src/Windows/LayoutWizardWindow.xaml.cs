/*
 * Layout wizard whose mouse-down handlers ask the bound LayoutWizardModel to switch to the classic
 * or modern layout. The static Instance field holds the open window from construction until
 * OnClosed clears it, so other code can reach the window while it is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Windows
{
	/// <summary>
	/// Logique d'interaction pour LayoutWizardWindow.xaml
	/// </summary>
	public partial class LayoutWizardWindow
	{
		public static LayoutWizardWindow Instance;

		public LayoutWizardWindow()
		{
			this.InitializeComponent();
			Instance = this;

		}

		/// <summary>
		/// DataContext must hold a LayoutWizardModel before either mouse handler fires, or the cast
		/// fails.
		/// </summary>
		public LayoutWizardModel Model { get { return (LayoutWizardModel)DataContext; } }

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			Instance = null;
		}

		private void classicDown(object sender, MouseButtonEventArgs e)
		{
			Model.ActivateClassic();
		}

		private void modernDown(object sender, MouseButtonEventArgs e)
		{
			Model.ActivateModern();
		}
	}
}
