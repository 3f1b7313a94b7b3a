/*
 * Code-behind for a user control whose content comes entirely from its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Interaction logic for DetachedWidgetControl.xaml
    /// </summary>
    public partial class DetachedWidgetControl : UserControl
    {
        public DetachedWidgetControl()
        {
            InitializeComponent();
        }
    }
}
