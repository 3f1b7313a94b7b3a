/*
 * Project item for files with the map extension; its application object is a MapAppObject, which
 * opens the file in the map editor.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using DbShell.Common;

namespace TeldaVan.Core.Maps
{
    public class MapProjectItem : ContentBasedProjectItem
    {

        public MapProjectItem(DatabaseProject project) : base(project)
        {

        }

        public override string Extension
        {
            get { return "map"; }
        }

        public override AppObject CreateAppObject()
        {
            return new MapAppObject(this);
        }
    }
}
