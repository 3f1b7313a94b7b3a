/*
 * Window closed either by its close button or by a CloseRelatedDataDialogModel message sent
 * through the MVVM Light default messenger. The message route lets other code dismiss it without
 * holding a reference to the window.
 */
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core.Messages;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Windows
{
	/// <summary>
	/// Interaction logic for RelatedDataWindow.xaml
	/// </summary>
	public partial class RelatedDataWindow
	{
		public RelatedDataWindow()
		{
			InitializeComponent();
		    // Each constructed instance registers itself, so one sent message reaches every open
		    // instance.
		    Messenger.Default.Register<CloseRelatedDataDialogModel>(this, HandleCloseRelatedDataDialogModel);
		}

        private void HandleCloseRelatedDataDialogModel(CloseRelatedDataDialogModel obj)
        {
            Close();
        }

	    private void btnCloseClick(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
