using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits a local database target (LocalDbTablespace): a new database or an existing one.
    /// </summary>
    public partial class LocalDbTablespaceTargetControl : UserControl
    {
        public LocalDbTablespaceTargetControl()
        {
            InitializeComponent();
        }
    }
}
