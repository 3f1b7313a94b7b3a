/*
 * Code-behind for the XML editor control that displays an XmlCellWidgetModel; it loads its XAML
 * and then sets up the editor inside it.
 */
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using FastWpfGrid;
using TeldaVan.Core.Widgets;
using TeldaVan.Core.Widgets.WidgetModels;
using ICSharpCode.AvalonEdit.Highlighting;
using TeldaVan.Core.Utility;
using TeldaVan.Controls;
using ICSharpCode.AvalonEdit.Folding;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Interaction logic for XmlWidgetControl.xaml
    /// </summary>
    public partial class XmlWidgetControl : XmlEditorControlBase
    {
        public XmlWidgetControl()
        {
            InitializeComponent();
            // This must follow InitializeComponent, because textEditor is created by that call.
            InitializeEditor(textEditor);
        }
    }
}
