/*
 * Wraps a diagram project item: opening it in a diagram editor is both the default action and a
 * popup command, and it reloads diagram lists and groups favorites under Diagrams.
 */
#region Using directives

using TeldaVan.Core.Diagrams;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class DiagramAppObject : FileAppObject
	{
		public DiagramAppObject(DiagramProjectItem item)
			: base(item)
		{
		}

		public DiagramProjectItem Item
		{
			get { return (DiagramProjectItem)_item; }
		}

		[PopupMenu("Open Diagram", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/editsmall.png")]
		public void OpenDiagram()
		{
			// Each call builds a new DiagramViewModel and passes it to the main window with this
			// item.
			MainWindowModel.Instance.OpenContentProjectItem(Item,
				new DiagramViewModel());
		}

		public override void DefaultAction()
		{
			OpenDiagram();
		}

		public override string Image
		{
			get { return @"/Images/diagramsmall.png"; }
		}

		public override void ReloadProjectItemsViewModel()
		{
			MainWindowModel.Instance.ReloadProjectItemLists<DiagramProjectItem>();
		}

		public override string FavoriteDefaultGroupName
		{
			get
			{
				return "Diagrams";
			}
		}

		public override string GetCoveringObjectKey()
		{
			// Only the item name goes into the key after the "diagram" tag.
			return TeldaVan.Core.Utility.PropertySerializer.Serialize("diagram", new[] { "name", Item.Name });
		}
	}
}
