/*
 * Supplies the project tree pane with a fixed header text and image, and with a
 * ProjectRootTreeNode root created for the given tree manager.
 */
using TeldaVan.Core.ChangeSet;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.TreeModel;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.DialogModels
{
	public class ProjectTreeViewModel : TreeViewModelBase
	{
		public override string HeaderText
		{
			get { return "Project"; }
		}

		public override string Image
		{
			get { return "/Images/widget_small.png"; }
		}

		protected override TreeNodeBase CreateRoot(TreeManager manager)
		{
            return new ProjectRootTreeNode(manager);
		}

	}
}
