/*
 * Splash window that shows the version string and the current license's product title, and
 * publishes itself through a static field so other code can reach it.
 */
namespace TeldaVan.Windows
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for SplashScreenWindow.xaml
    /// </summary>
    public partial class SplashScreenWindow : Window
    {
        public static SplashScreenWindow Instance;

        public SplashScreenWindow()
        {
            // Set before InitializeComponent; each new instance overwrites the previous one.
            Instance = this;
            
            InitializeComponent();

            SetVersionAndLicenseText();
        }

        void SetVersionAndLicenseText()
        {
            VersionTextBlock.Text = TeldaVan.Core.VersionInfo.Version;
            LicenseTextBlock.Text = TeldaVan.Core.Project.Licensing.CurrentInfo.ProductTitle;
        }
   }
}
