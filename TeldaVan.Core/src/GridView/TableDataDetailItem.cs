/*
 * Represents one row of the master/detail overview list. A row is either a group title with no
 * project item or an entry that carries a MasterDetailProjectItem. Opening an entry passes that
 * item to the table data model. Deleting removes it from the project and makes the overview
 * rebuild DetailsCollection.
 */
using System.Windows;
using System.Windows.Input;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;

namespace TeldaVan.Core.GridView
{
    public class TableDataDetailItem
    {
        private TableDataViewModelBase _model;
        private MasterDetailProjectItem _projectItem;
        private MasterDetailOverviewModel _overview;
        public bool IsGroupTitle { get; set; }
        public string Title { get; set; }
        public string Image { get; set; }

        public ICommand OpenDetailCommand { get; private set; }
        public ICommand DeleteCustomMasterDetailCommand { get; private set; }

        public TableDataDetailItem(MasterDetailOverviewModel overview, TableDataViewModelBase model, MasterDetailProjectItem projectItem)
        {
            _model = model;
            _projectItem = projectItem;
            _overview = overview;
            // Group titles carry a null project item, so the open command is disabled for them.
            OpenDetailCommand = new RelayCommand(x=>OpenDetail(), x=>_projectItem!=null);
            DeleteCustomMasterDetailCommand = new RelayCommand(x => DeleteCustomerMasterDetail());
        }

        private void DeleteCustomerMasterDetail()
        {
            // The delete command has no can-execute check, and the UI relies on
            // DeleteCommandVisible to offer it only for rows that have a project item.
            if (!Dialog.Confirm("Really delete custom master/detail " + _projectItem.HeaderText + " ?")) return;
                DatabaseProject.Instance.RemoveProjectItem(_projectItem);
            _overview.NotifyChanged("DetailsCollection");
        }

        /// <summary>
        /// Shown only in full overview for items that have a FullPath, which excludes group titles.
        /// </summary>
        public bool DeleteCommandVisible { get { return _projectItem != null&&_overview.IsFullOverview&&_projectItem.FullPath!=null; } }

        private void OpenDetail()
        {
            _model.OpenMasterDetail(_projectItem);
        }
    }
}
