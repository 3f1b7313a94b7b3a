using System.Windows.Controls;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Shows a PropertiesWidgetModel: its items as name and value rows, grouped.
    /// </summary>
    public partial class PropertiesWidgetControl : UserControl
    {
        public PropertiesWidgetControl()
        {
            InitializeComponent();
        }
    }
}
