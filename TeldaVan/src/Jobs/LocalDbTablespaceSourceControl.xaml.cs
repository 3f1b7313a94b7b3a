using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits a local database source (LocalDbTablespace): the databases and tables to read.
    /// </summary>
    public partial class LocalDbTablespaceSourceControl : UserControl
    {
        public LocalDbTablespaceSourceControl()
        {
            InitializeComponent();
        }
    }
}
