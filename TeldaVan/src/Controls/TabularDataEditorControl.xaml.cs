/*
 * Code-behind that only loads the tabular data editor's XAML layout.
 */
using System.Windows.Controls;

namespace TeldaVan.Controls
{
    public partial class TabularDataEditorControl : UserControl
    {
        public TabularDataEditorControl()
        {
            InitializeComponent();
        }

    }
}
