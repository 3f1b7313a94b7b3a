using System.Windows;
using Microsoft.Win32;
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Chooses the column and the external program that transforms each of its cells
    /// (TransformCellDataDialogModel); OK is enabled once both are given.
    /// </summary>
    public partial class TransformCellDataWindow : Themes.WindowBase
    {
        public TransformCellDataWindow()
        {
            InitializeComponent();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Programs (*.exe;*.bat;*.cmd)|*.exe;*.bat;*.cmd|All files (*.*)|*.*" };
            if (dlg.ShowDialog(this) == true)
                ((TransformCellDataDialogModel)DataContext).Program = dlg.FileName;
        }
    }
}
