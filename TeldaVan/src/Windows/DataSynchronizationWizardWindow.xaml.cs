/*
 * Handles the code-behind for the data synchronization wizard. Once the
 * DataSynchronizationWizardModel arrives as DataContext, the window hands two of its pages to it.
 * On each page change it checks that both a source and a target database are chosen before the
 * user may go past the source/target page. Entering either mapping page makes the model load
 * structure and fill its items.
 */
using System.Windows;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Utility;
using TeldaVan.Themes;
using DbShell.Driver.Common;
using TeldaVan.Core.Utility.Injecting;

namespace TeldaVan.Windows
{
    public partial class DataSynchronizationWizardWindow : WindowBase
    {

        public DataSynchronizationWizardWindow()
        {
            InitializeComponent();
            // The model is not there at construction time, so page wiring waits until DataContext
            // is set.
            DataContextChanged += DataSynchronizationWizardWindow_DataContextChanged;
        }

        public DataSynchronizationWizardModel Model { get { return (DataSynchronizationWizardModel)DataContext; } }

        void DataSynchronizationWizardWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Model == null)
                return;
            // Gives the model these page references, which it exposes again for the page
            // comparisons below; this is repeated on every DataContext change.
            Model.RelationMapPage = RelationMapPage;
            Model.FlatMapPage = FlatMapPage;
        }

        private void Wizard_PageChanged(object sender, RoutedEventArgs e)
        {
            if (Model == null)
                return;
           
            // A missing source or target sends the user back to SourceTargetPage, and only the
            // first missing one is reported.
            if (wizard.CurrentPage == Model.AfterSourceTargetPage && Model.SourceDb.CurrentDatabase == null)
            {
                Dialog.Error("Please select source database");
                wizard.CurrentPage = SourceTargetPage;
                return;
            }
            if (wizard.CurrentPage == Model.AfterSourceTargetPage && Model.TargetDb.CurrentDatabase == null)
            {
                
                Dialog.Error("Please select target database");
                wizard.CurrentPage = SourceTargetPage;
                return;
            }

            if (wizard.CurrentPage == FlatMapPage || wizard.CurrentPage == RelationMapPage)
            {
                // Structure is loaded before FillItems, and this runs on every entry to either
                // mapping page, not only the first.
                Model.CallLoadStructure();
                Model.FillItems();
            }
        }

        private void wizard_Help(object sender, RoutedEventArgs e)
        {
            HelpSystem.OpenHelp("datasync");
        }


    }
}
