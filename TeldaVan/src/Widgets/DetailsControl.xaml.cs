/*
 * Code-behind for a details user control; the constructor only loads the layout defined in its
 * XAML.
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
    /// Interaction logic for DetailsControl.xaml
    /// </summary>
    public partial class DetailsControl : UserControl
    {
        public DetailsControl()
        {
            InitializeComponent();
        }
    }
}
