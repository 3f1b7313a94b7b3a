using System.Windows.Controls;

namespace TeldaVan.GridView
{
    /// <summary>
    /// Shows a MasterDetailContentModel: the detail table data or the detail widget, with its commands.
    /// </summary>
    public partial class MasterDetailContentControl : UserControl
    {
        public MasterDetailContentControl()
        {
            InitializeComponent();
        }
    }
}
