using System.Windows.Controls;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Shows a HexaCellWidgetModel: the cell's bytes as a hex dump (its Document).
    /// </summary>
    public partial class HexaWidgetControl : UserControl
    {
        public HexaWidgetControl()
        {
            InitializeComponent();
        }
    }
}
