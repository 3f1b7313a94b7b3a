using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits the DbfFileProperties of a DBF source: its encoding.
    /// </summary>
    public partial class DbfFilePropertiesControl : UserControl
    {
        public DbfFilePropertiesControl()
        {
            InitializeComponent();
        }
    }
}
