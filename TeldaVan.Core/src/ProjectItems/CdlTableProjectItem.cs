/*
 * A project item whose text content is kept in a file with the "cdl" extension; opening it yields
 * a CdlTableAppObject bound to this item.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.ProjectItems
{
    public class CdlTableProjectItem : ContentBasedProjectItem
    {
        public CdlTableProjectItem(DatabaseProject project)
            : base(project)
        {
        }

        /// <summary>
        /// The "cdl" extension is the only member that sets this item apart from the other
        /// content-based items.
        /// </summary>
        public override string Extension
        {
            get {
                return "cdl";
            }
        }

        public override AppObject CreateAppObject()
        {
            return new CdlTableAppObject(this);
        }
    }
}
