#region Using directives

using System.IO;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.LocalDb;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;

#endregion

namespace TeldaVan.Core.AppObjects
{
	/// <summary>
	/// Tree item for a local (SQLite) database kept in the project folder; its default action
	/// opens the database document.
	/// </summary>
	public class LocalDbAppObject : AppObject
	{
		public LocalDbProjectItem Item { get; private set; }

		public LocalDbAppObject(LocalDbProjectItem item)
		{
			Item = item;
		}

		public override string DisplayName
		{
			get { return Item.Name; }
		}

		public override string Image
		{
			get { return "/Images/localdb_small.png"; }
		}

		public override string ObjectType
		{
			get { return "Local DB"; }
		}

		public override bool QuickSearchTest(string text, bool allowContent = true)
		{
			return QuickSearchTest(text, Item.Name);
		}

		[PopupMenu("Open local DB", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/localdb_small.png")]
		public void OpenLocalDb()
		{
			var model = new LocalDbViewModel(Item);
			// An open document of the same item is activated instead of opening a second one.
			if (MainWindowModel.Instance.ReuseContent(model) == null)
				MainWindowModel.Instance.OpenDocumentModel(model);
		}

		public override void DefaultAction()
		{
			OpenLocalDb();
		}

		public override string FavoriteDefaultGroupName
		{
			get { return "Local DB"; }
		}

		public override string GetCoveringObjectKey()
		{
			return PropertySerializer.Serialize("local_db", "name", Item.Name);
		}

		public override AppObjectDeletionMode DeletionMode
		{
			get { return AppObjectDeletionMode.DeleteLocalObject; }
		}

		/// <summary>
		/// Removes the item and deletes its database file.
		/// </summary>
		public override void DeleteLocalObject()
		{
			DatabaseProject.Instance.RemoveProjectItem(Item);
			MainWindowModel.Instance.ReloadProjectItemLists<LocalDbProjectItem>();
		}

		public override string GetRenameSource()
		{
			return Path.GetFileNameWithoutExtension(Item.Name);
		}

		public override void DoRename(string newName)
		{
			if (ContentBasedAppObject.RenameProjectItem(Item, newName))
				MainWindowModel.Instance.ReloadProjectItemLists<LocalDbProjectItem>();
		}
	}
}
