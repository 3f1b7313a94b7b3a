using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.ListModels
{
    /// <summary>
    /// Tool list of the tables in the current database; MainWindowModel.LoadMetaData fills Collection.
    /// </summary>
    public class TablesViewModel : ListToolViewModelBase<TableAppObject>
    {
        public override string PluralText => "Tables";

        public override string Image => "/Images/tablesmall.png";

        public override bool ShowDatabaseNameInHeader => true;

        public override DatabaseAnalysePhase AnalysePhase => DatabaseAnalysePhase.Tables;
    }
}
