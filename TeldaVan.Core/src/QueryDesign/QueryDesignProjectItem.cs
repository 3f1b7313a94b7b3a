/*
 * Registers query-design documents as project items with the "query" extension; each item opens as
 * a QueryDesignAppObject bound to that item.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.QueryDesign
{
    public class QueryDesignProjectItem : ContentBasedProjectItem
    {
        public QueryDesignProjectItem(Project.DatabaseProject project) : base(project)
        {
        }

        public override string Extension
        {
            get
            {
                return "query";
            }
        }

        public override AppObject CreateAppObject()
        {
            return new QueryDesignAppObject(this);
        }
    }
}
