/*
 * Code-behind for the control that displays a SqlWidgetModel; the constructor only loads the
 * layout defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core.Widgets;
using FastWpfGrid;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Interaction logic for SqlWidgetControl.xaml
    /// </summary>
    public partial class SqlWidgetControl : UserControl
    {
        public SqlWidgetControl()
        {
            InitializeComponent();
        }
       
    }
}
