using System.Windows.Controls;

namespace TeldaVan.RelatedDataSync
{
    /// <summary>
    /// Edits a RelatedDataSyncStep: databases, source tables, options and the SQL run before and after.
    /// </summary>
    public partial class RelatedDataSyncStepControl : UserControl
    {
        public RelatedDataSyncStepControl()
        {
            InitializeComponent();
        }
    }
}
