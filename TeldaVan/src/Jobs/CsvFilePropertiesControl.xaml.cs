using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits the CsvFileProperties of a CSV source or target: delimiter, quoting, encoding, headers.
    /// </summary>
    public partial class CsvFilePropertiesControl : UserControl
    {
        public CsvFilePropertiesControl()
        {
            InitializeComponent();
        }
    }
}
