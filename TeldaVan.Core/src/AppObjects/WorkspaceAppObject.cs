/*
 * Wraps a workspace project item: loading it into the main window is both the default action and a
 * popup command, and the item can be removed from the project.
 */
#region Using directives

using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.ProjectItems;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class WorkspaceAppObject : AppObject
	{
		/// <summary>
		/// Set only in the constructor; the key, display name, load and remove all use it.
		/// </summary>
		public WorkspaceProjectItem Item { get; private set; }

		public WorkspaceAppObject(WorkspaceProjectItem item)
		{
			Item = item;
		}

		public override string GetCoveringObjectKey()
		{
			// The covering key depends only on the workspace name.
			return PropertySerializer.Serialize("workspace", new[] { "name", Item.Name });
		}

		public override string Image
		{
			get
			{
				return "/Images/layoutsmall.png";
			}
		}

		public override string DisplayName
		{
			get
			{
				return Item.DisplayName;
			}
		}

		public override void DefaultAction()
		{
			LoadWorkspace();
		}

		public override string FavoriteDefaultGroupName
		{
			get
			{
				return "Workspaces";
			}
		}

		[PopupMenu("Load workspace", ImageName = "/Images/window_favorite_small.png")]
		public void LoadWorkspace()
		{
			MainWindowModel.Instance.LoadWorkspace(Item);
		}

		public void RemoveWorkspace()
		{
			DatabaseProject.Instance.RemoveProjectItem(Item);
		}
	}
}
