using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits the XmlFileProperties of an XML source.
    /// </summary>
    public partial class XmlFilePropertiesControl : UserControl
    {
        public XmlFilePropertiesControl()
        {
            InitializeComponent();
        }
    }
}
