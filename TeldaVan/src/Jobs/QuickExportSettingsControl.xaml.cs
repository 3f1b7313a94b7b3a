using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Chooses the export format (SaveTableFormat) of a quick export target.
    /// </summary>
    public partial class QuickExportSettingsControl : UserControl
    {
        public QuickExportSettingsControl()
        {
            InitializeComponent();
        }
    }
}
