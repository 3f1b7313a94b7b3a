/*
 * Project item for change-set documents: it reports the "changeset" extension and creates a
 * ChangeSetAppObject bound to itself when an application object is needed.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common;
using DbShell.Driver.Common.ChangeSet;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetProjectItem : ContentBasedProjectItem
    {
        public ChangeSetProjectItem(DatabaseProject project)
            : base(project)
        {
        }

        public override string Extension
        {
            get { return "changeset"; }
        }

        public override AppObject CreateAppObject()
        {
            return new ChangeSetAppObject(this);
        }
    }

}
