/*
 * Represents a saved map project item as an application object. Its popup menu and default action
 * open the item in a new MapViewModel through the main window, and it supplies the map icon,
 * favorite group and object type.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Maps
{
    public class MapAppObject : FileAppObject
    {
        /// <summary>
        /// Casts the item passed to the constructor, which takes only a MapProjectItem.
        /// </summary>
        public MapProjectItem Item { get { return (MapProjectItem)_item; } }

        public MapAppObject(MapProjectItem item)
            : base(item)
        {
        }

        [PopupMenu("Open map", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/map_small.png")]
        public void OpenMap()
        {
            MainWindowModel.Instance.OpenContentProjectItem(Item, new MapViewModel());
        }

        public override void DefaultAction()
        {
            OpenMap();
        }

        public override string Image
        {
            get { return "/Images/map_small.png"; }
        }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<MapProjectItem>();
        }

        public override string FavoriteDefaultGroupName
        {
            get { return "Map"; }
        }

        /// <summary>
        /// The key is built by PropertySerializer from the type "map", the field "name" and the
        /// item's name.
        /// </summary>
        public override string GetCoveringObjectKey()
        {
            return PropertySerializer.Serialize("map", "name", Item.Name);
        }

        public override string ObjectType
        {
            get { return "Map"; }
        }
    }
}
