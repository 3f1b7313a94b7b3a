using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.ListModels
{
    /// <summary>
    /// Tool list of the views in the current database; MainWindowModel.LoadMetaData fills Collection.
    /// </summary>
    public class ViewsViewModel : ListToolViewModelBase<ViewAppObject>
    {
        public override string PluralText => "Views";

        public override string Image => "/Images/viewsmall.png";

        public override bool ShowDatabaseNameInHeader => true;

        public override DatabaseAnalysePhase AnalysePhase => DatabaseAnalysePhase.Views;
    }
}
