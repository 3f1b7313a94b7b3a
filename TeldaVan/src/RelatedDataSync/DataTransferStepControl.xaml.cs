using System.Windows.Controls;

namespace TeldaVan.RelatedDataSync
{
    /// <summary>
    /// Edits a DataTransferStep: source, target, mapping of tables and summary, one tab each.
    /// </summary>
    public partial class DataTransferStepControl : UserControl
    {
        public DataTransferStepControl()
        {
            InitializeComponent();
        }
    }
}
