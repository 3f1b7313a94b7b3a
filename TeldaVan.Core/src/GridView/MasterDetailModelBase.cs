/*
 * Base for master-detail panes: it holds the master table object and its grid model and exposes
 * close, collapse and full-overview commands. Each command forwards straight to that grid model.
 */
namespace TeldaVan.Core.GridView
{
    using System.Windows.Input;

    using TeldaVan.Core.AppObjects;
    using TeldaVan.Core.Utility;

    public class MasterDetailModelBase : ViewModelBase
    {
        public TableDataAppObject Master { get; private set; }

        public TableDataViewModelBase TableDataModel { get; private set; }

        public ICommand CloseMasterDetailCommand { get; private set; }

        public ICommand OpenFullOverviewCommand { get; private set; }

        public ICommand CollapseMasterDetailCommand { get; private set; }

        /// <summary>
        /// Master and TableDataModel have private setters and are set only here, so the grid a pane
        /// works with stays the same for its whole life.
        /// </summary>
        public MasterDetailModelBase(TableDataAppObject master, TableDataViewModelBase tableDataModel)
        {
            Master = master;
            TableDataModel = tableDataModel;

            CloseMasterDetailCommand = new RelayCommand(p => this.CloseMasterDetail());
            OpenFullOverviewCommand = new RelayCommand(p => this.OpenFullOverview());
            CollapseMasterDetailCommand = new RelayCommand(p => this.Collapse());
        }

        void Collapse()
        {
            TableDataModel.CollapseMasterDetail();
        }

        void CloseMasterDetail()
        {
            TableDataModel.CloseMasterDetail();
        }

        void OpenFullOverview()
        {
            TableDataModel.OpenFullOverview();
        }
    }
}
