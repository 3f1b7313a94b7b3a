using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits a local storage source or target (LocalStorageTablespace): which storages are used.
    /// </summary>
    public partial class LocalStorageTablespaceControl : UserControl
    {
        public LocalStorageTablespaceControl()
        {
            InitializeComponent();
        }
    }
}
