using System.Windows.Controls;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits a file source (FileSourceTablespaceModel): its files and the format settings.
    /// </summary>
    public partial class FileSourceControl : UserControl
    {
        public FileSourceControl()
        {
            InitializeComponent();
        }
    }
}
