using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.ModelSync
{
    /// <summary>
    /// Saved model synchronization (.dbcmp); its content is the XML of the chosen databases.
    /// </summary>
    public class ModelSyncProjectItem : ContentBasedProjectItem
    {
        public ModelSyncProjectItem(DatabaseProject project)
            : base(project)
        {
        }

        public override string Extension
        {
            get { return "dbcmp"; }
        }

        public override AppObject CreateAppObject()
        {
            return new ModelSyncAppObject(this);
        }
    }
}
