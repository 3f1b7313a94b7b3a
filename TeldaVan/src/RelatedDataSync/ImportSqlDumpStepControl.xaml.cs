using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.RelatedDataSync
{
    /// <summary>
    /// Edits an ImportSqlDumpStep: its database, encoding, transaction and the SQL files it runs.
    /// </summary>
    public partial class ImportSqlDumpStepControl : UserControl
    {
        public ImportSqlDumpStepControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Removes the selected files from the step's Files collection.
        /// </summary>
        private void OnRemoveFile(object sender, RoutedEventArgs e)
        {
            var files = lbxFiles.ItemsSource as IList;
            if (files == null)
                return;
            foreach (var file in lbxFiles.SelectedItems.Cast<object>().ToList())
                files.Remove(file);
        }
    }
}
