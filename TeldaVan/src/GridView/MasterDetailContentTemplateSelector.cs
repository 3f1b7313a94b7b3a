/*
 * Maps a master-detail item to its control type: a content model, an overview model, or an empty
 * control for anything else, including null.
 */
using TeldaVan.Core.GridView;

namespace TeldaVan.GridView
{
	public class MasterDetailContentTemplateSelector : Core.Utility.DataTemplateSelectorBase
	{
		protected override System.Type GetControlType(object item)
		{
			if (item is MasterDetailContentModel) return typeof (MasterDetailContentControl);
			if (item is MasterDetailOverviewModel) return typeof(MasterDetailOverviewControl);

			return typeof(Jobs.EmptyControl);
		}
	}
}
