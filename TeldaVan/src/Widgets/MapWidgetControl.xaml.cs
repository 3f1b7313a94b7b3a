using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Interaction logic for MapWidgetControl.xaml
    /// </summary>
    public partial class MapWidgetControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML, and is chosen for MapWidgetModel items.
        /// </summary>
        public MapWidgetControl()
        {
            InitializeComponent();
        }
    }
}
