/*
 * A project item holding "dbsh" script text in its content file; opening it produces a
 * DbshAppObject bound to this item.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.ProjectItems
{
    public class DbshProjectItem : ContentBasedProjectItem
    {
        public DbshProjectItem(DatabaseProject project)
            : base(project)
        {
        }

        public override string Extension
        {
            get
            {
                return "dbsh";
            }
        }

        /// <summary>
        /// A new app object is created on every call, and each one refers back to this item.
        /// </summary>
        public override AppObject CreateAppObject()
        {
            return new DbshAppObject(this);
        }
    }
}
