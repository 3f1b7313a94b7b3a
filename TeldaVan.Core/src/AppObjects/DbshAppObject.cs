/*
 * Wraps a job project item so the main window can open it in a job editor, reload the job lists
 * and file it among favorites under Jobs. Opening the definition is both the popup command and the
 * default action.
 */
#region Using directives

using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.Project;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.ProjectItems;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class DbshAppObject : FileAppObject
	{
		public DbshAppObject(DbshProjectItem item) : base(item)
		{
		}

		public DbshProjectItem Item
		{
			get { return (DbshProjectItem) _item; }
		}

		[PopupMenu("Open Definition", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/editsmall.png")]
		public void OpenDefinition()
		{
			// A new DbshViewModel is created on each call and handed to the main window together
			// with this item.
			MainWindowModel.Instance.OpenContentProjectItem(Item, new DbshViewModel());
		}

		public override void DefaultAction()
		{
			OpenDefinition();
		}

		public override string Image
		{
			get { return @"/Images/jobsmall.png"; }
		}

		public override void ReloadProjectItemsViewModel()
		{
			MainWindowModel.Instance.ReloadProjectItemLists<DbshProjectItem>();
		}

		public override string FavoriteDefaultGroupName
		{
			get
			{
				return "Jobs";
			}
		}

		public override string GetCoveringObjectKey()
		{
			// The key is the "dbsh" tag with a single name pair, so it depends only on the item
			// name.
			return TeldaVan.Core.Utility.PropertySerializer.Serialize("dbsh", new[] 
				{
					"name", Item.Name
				});
		}

		public override string ObjectType
		{
			get { return "Job"; }
		}
	}
}
