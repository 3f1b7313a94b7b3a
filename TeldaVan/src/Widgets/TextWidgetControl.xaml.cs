/*
 * Code-behind for the control that displays a TextCellWidgetModel; all of its content and behavior
 * come from the XAML loaded in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using FastWpfGrid;
using TeldaVan.Core.Widgets;
using TeldaVan.Core.Widgets.WidgetModels;
using ICSharpCode.AvalonEdit.Highlighting;
using TeldaVan.Core.Utility;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Interaction logic for TextWidgetControl.xaml
    /// </summary>
    public partial class TextWidgetControl : UserControl
    {
        public TextWidgetControl()
        {
            InitializeComponent();
                       
        }
    }
}
