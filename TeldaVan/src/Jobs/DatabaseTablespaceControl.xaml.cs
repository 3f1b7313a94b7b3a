using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits a database source or target (DatabaseDataTransferTablespace): the database and, for a source, the tables and views to copy.
    /// </summary>
    public partial class DatabaseTablespaceControl : UserControl
    {
        public DatabaseTablespaceControl()
        {
            InitializeComponent();
        }
    }
}
