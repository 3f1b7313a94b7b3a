using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits how a table target is filled (TableDataTransferTarget or the batch DatabaseDataTransferBatchMappingSettings).
    /// </summary>
    public partial class TableTargetOptionsControl : UserControl
    {
        public TableTargetOptionsControl()
        {
            InitializeComponent();
        }
    }
}
