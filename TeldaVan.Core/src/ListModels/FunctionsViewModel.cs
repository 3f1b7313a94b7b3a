using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.ListModels
{
    /// <summary>
    /// Tool list of the functions, stored procedures and triggers in the current database; MainWindowModel.LoadMetaData fills Collection.
    /// </summary>
    public class FunctionsViewModel : ListToolViewModelBase<ProgrammableAppObject>
    {
        public override string PluralText => "Functions";

        public override string Image => "/Images/proceduresmall.png";

        public override bool ShowDatabaseNameInHeader => true;

        public override DatabaseAnalysePhase AnalysePhase => DatabaseAnalysePhase.Routines;
    }
}
