using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits the ShpFileProperties of a shape file source: projection and file identifier column.
    /// </summary>
    public partial class ShpFilePropertiesControl : UserControl
    {
        public ShpFilePropertiesControl()
        {
            InitializeComponent();
        }
    }
}
