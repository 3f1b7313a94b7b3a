/*
 * Base for structure-loaded messages; its protected constructor lets only derived types be
 * instantiated. Phase defaults to AnalyzeAll, a null ChangeSet marks a full load, and AnyChanges
 * is true then or when the change set has at least one item.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.AbstractDb;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Finish loading of project database structure
    /// </summary>
    public class CurrentStructureLoaded
    {
        public DatabaseChangeSet ChangeSet;

        public DatabaseAnalysePhase Phase = DatabaseAnalysePhase.AnalyzeAll;

        protected CurrentStructureLoaded()
        {
        }

        public bool IsFullLoad 
        { 
            get { return ChangeSet == null;}
        }

        public bool AnyChanges
        {
            get
            {
                return ChangeSet == null || ChangeSet.Items.Count > 0;
            }
        }
    }
}
