/*
 * A list entry that acts only as a group heading: its title is the group name, and marking it a
 * group title hides the detach button through the base class.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
	public class GroupWidgetMiner : WidgetMinerBase
	{
		private string _groupName;
		public GroupWidgetMiner(string groupName)
		{
			_groupName = groupName;
		}

		public override string Title
		{
			get { return _groupName; }
		}
		public override bool IsGroupTitle
		{
			get { return true; }
		}
	}
}
