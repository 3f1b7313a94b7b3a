/*
 * Code-behind for the control that displays a GridWidgetModel; the constructor only loads its XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using FastWpfGrid;
using TeldaVan.Core.Widgets;
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Interaction logic for GridWidgetControl.xaml
    /// </summary>
    public partial class GridWidgetControl : UserControl
    {
        public GridWidgetControl()
        {
            InitializeComponent();
        }
    }
}
