/*
 * Shows one saved model synchronization in the project tree: the default action and the popup menu
 * both open it as a model synchronization document, and the covering key, favorite group and list
 * reload tie it to the project's model synchronization items.
 */
#region Using directives

using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ModelSync;
using TeldaVan.Core.Utility;

#endregion

namespace TeldaVan.Core.AppObjects
{
	/// <summary>
	/// Tree item for a saved model synchronization (.dbcmp); its default action opens the
	/// synchronization document.
	/// </summary>
	public class ModelSyncAppObject : FileAppObject
	{
		public ModelSyncAppObject(ModelSyncProjectItem item)
			: base(item)
		{
		}

		public ModelSyncProjectItem Item
		{
			get { return (ModelSyncProjectItem)_item; }
		}

		[PopupMenu("Open model synchronization", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/compare_small.png")]
		public void OpenModelSync()
		{
			MainWindowModel.Instance.OpenContentProjectItem(Item, new ModelSyncViewModel());
		}

		public override void DefaultAction()
		{
			OpenModelSync();
		}

		public override string Image
		{
			get { return "/Images/compare_small.png"; }
		}

		public override void ReloadProjectItemsViewModel()
		{
			MainWindowModel.Instance.ReloadProjectItemLists<ModelSyncProjectItem>();
		}

		public override string FavoriteDefaultGroupName
		{
			get { return "Model synchronization"; }
		}

		public override string GetCoveringObjectKey()
		{
			// The key is built from the item's file name, so renaming the item changes its key.
			return PropertySerializer.Serialize("dbcmp", "name", Item.Name);
		}

		public override string ObjectType
		{
			get { return "Model synchronization"; }
		}
	}
}
