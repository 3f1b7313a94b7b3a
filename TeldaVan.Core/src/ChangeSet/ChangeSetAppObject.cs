/*
 * Wraps a change-set project item as an app object. Its popup-menu command and its default action
 * both open the item in the main window with a new change-set editor view model. It also supplies
 * the icon, the favorites group and the hook that reloads the change-set item lists, and builds a
 * covering key by serializing the item's name under the "changeset" tag.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetAppObject : FileAppObject
    {
        public ChangeSetAppObject(ChangeSetProjectItem item)
            : base(item)
        {
        }

        public ChangeSetProjectItem Item
        {
            get
            {
                return (ChangeSetProjectItem)_item;
            }
        }

        [Interfaces.PopupMenu("Open Change Set", ImageName = "/Images/editsmall.png", MultiMode = Interfaces.MultipleMode.Sequencable)]
        public void OpenChangeSet()
        {
            MainWindowModel.Instance.OpenContentProjectItem(Item, new ChangeSetEditorViewModel());
        }

        public override void DefaultAction()
        {
            OpenChangeSet();
        }

        public override string Image
        {
            get { return "/Images/changeset_small.png"; }
        }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<ChangeSetProjectItem>();
        }

        public override string FavoriteDefaultGroupName
        {
            get { return "Change Sets"; }
        }

        public override string GetCoveringObjectKey()
        {
            // The key depends only on the item's name, so two change-set items with equal names
            // produce the same covering key.
            return PropertySerializer.Serialize("changeset",
                "name", Item.Name);
        }
    }
}
