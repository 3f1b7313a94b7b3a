using System.Windows.Controls;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Shows an ErrorWidgetModel: the message and its detail.
    /// </summary>
    public partial class ErrorWidgetControl : UserControl
    {
        public ErrorWidgetControl()
        {
            InitializeComponent();
        }
    }
}
