/*
 * Code-behind that loads the chooser's XAML and exposes its DataContext, cast, as
 * DatabaseChooserModel.
 */
using System.Windows;
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Controls
{
    public partial class DatabaseChooserControl
    {
        public DatabaseChooserControl()
        {
            InitializeComponent();
        }

        public DatabaseChooserModel Model => (DatabaseChooserModel) DataContext;

    }
}
