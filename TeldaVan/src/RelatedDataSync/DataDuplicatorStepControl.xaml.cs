using System.Windows.Controls;

namespace TeldaVan.RelatedDataSync
{
    /// <summary>
    /// Edits a DataDuplicatorStep: the target database, the local database read from and how each table is imported.
    /// </summary>
    public partial class DataDuplicatorStepControl : UserControl
    {
        public DataDuplicatorStepControl()
        {
            InitializeComponent();
        }
    }
}
