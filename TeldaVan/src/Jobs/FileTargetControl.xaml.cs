using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TeldaVan.Core.Jobs;

namespace TeldaVan.Jobs
{
    /// <summary>
    /// Edits a file target (FileTargetTablespaceModel): the output method, the file or folder written
    /// and the format settings.
    /// </summary>
    public partial class FileTargetControl : UserControl
    {
        public FileTargetControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The chosen path goes through the box's binding, so the model sets the folder and the output name.
        /// </summary>
        private void OnBrowseFile(object sender, RoutedEventArgs e)
        {
            // Each file format has its own filter (e.g. "CSV files|*.csv").
            var model = DataContext as FileTargetTablespaceModel;
            string filter = model == null ? null : model.DialogFilter;
            var dlg = new SaveFileDialog { FileName = tbxFile.Text, Filter = filter ?? "All files (*.*)|*.*" };
            if (dlg.ShowDialog() == true)
                SetText(tbxFile, dlg.FileName);
        }

        private void OnBrowseFolder(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { InitialDirectory = tbxFolder.Text };
            if (dlg.ShowDialog() == true)
                SetText(tbxFolder, dlg.FolderName);
        }

        private static void SetText(TextBox box, string text)
        {
            box.Text = text;
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
    }
}
