/*
 * A project item holding diagram content in a "dia" file; opening it produces a DiagramAppObject
 * that wraps this item.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.ProjectItems
{
    public class DiagramProjectItem : ContentBasedProjectItem
    {
        public DiagramProjectItem(DatabaseProject project)
            : base(project)
        {
        }

        public override string Extension
        {
            get
            {
                return "dia";
            }
        }

        /// <summary>
        /// A new DiagramAppObject is built on every call; the item itself holds the content.
        /// </summary>
        public override AppObject CreateAppObject()
        {
            return new DiagramAppObject(this);
        }
    }
}
