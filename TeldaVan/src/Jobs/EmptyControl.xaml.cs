using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Shown for an item that has no settings of its own; it shows nothing.
    /// </summary>
    public partial class EmptyControl : UserControl
    {
        public EmptyControl()
        {
            InitializeComponent();
        }
    }
}
