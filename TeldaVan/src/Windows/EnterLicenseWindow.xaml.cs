/*
 * Code-behind for a license dialog bound to a LicenseWindowModel. Start accepts an empty key when
 * trial is enabled, or a key that Licensing.EnteredLicense approves, and closes with DialogResult
 * true. A second button closes with false, and a third opens a purchase page in the default
 * browser.
 */
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility.Injecting;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Logique d'interaction pour EnterLicenseWindow.xaml
    /// </summary>
    public partial class EnterLicenseWindow 
    {
        public EnterLicenseWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast runs on every read, so DataContext must hold a LicenseWindowModel before any
        /// button is clicked.
        /// </summary>
        public LicenseWindowModel Model
        {
            get
            {
                return (LicenseWindowModel) DataContext;
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // A whitespace-only key counts as empty; if trial is disabled, an info message appears
            // and the window stays open.
            if (string.IsNullOrWhiteSpace(Model.LicenseKey))
            {
                if (!Model.TrialEnabled)
                {
                    "Please enter license key".Info();
                    return;
                }

                DialogResult = true;
                Close();

                return;
            }

            // A rejected key leaves the window open with no DialogResult set.
            if (Licensing.EnteredLicense(Model.LicenseKey))
            {
                DialogResult = true;
                Close();
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://www.vendor.example/purchase") { UseShellExecute = true });
        }
    }
}
