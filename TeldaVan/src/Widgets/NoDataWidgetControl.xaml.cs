using System.Windows.Controls;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Shown when a widget has no data for the current selection.
    /// </summary>
    public partial class NoDataWidgetControl : UserControl
    {
        public NoDataWidgetControl()
        {
            InitializeComponent();
        }
    }
}
