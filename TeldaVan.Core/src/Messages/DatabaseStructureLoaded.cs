using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.AbstractDb;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Structure was loaded (project item knows that)
    /// </summary>
    public class DatabaseStructureLoaded : CurrentStructureLoaded
    {
        /// <summary>
        /// The project item whose structure was loaded.
        /// </summary>
        public DatabaseProjectItem ProjectItem;
    }
}
