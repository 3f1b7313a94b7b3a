/*
 * Tells the user a feature is not supported and opens its hyperlinks with the system's default
 * handler for the link.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using TeldaVan.Core.ContentModels;

namespace TeldaVan.Windows
{
    public partial class FeatureNotSupportedWindow : Themes.WindowBase
    {
        public FeatureNotSupportedWindow()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender,
                                               RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the URL, and marking the event handled stops
            // further navigation handling.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
