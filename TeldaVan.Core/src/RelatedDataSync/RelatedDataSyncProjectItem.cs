using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.RelatedDataSync
{
    /// <summary>
    /// A data synchronization saved in the project as a content-based item with the "rds"
    /// extension.
    /// </summary>
    public class RelatedDataSyncProjectItem : ContentBasedProjectItem
    {
        public RelatedDataSyncProjectItem(DatabaseProject project)
            : base(project)
        {
        }

        public override string Extension
        {
            get { return "rds"; }
        }
    }
}
