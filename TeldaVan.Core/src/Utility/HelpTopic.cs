/*
 * Help topics that can be requested, with None as first value.
 */
namespace TeldaVan.Core.Utility
{
	public enum HelpTopic
	{
		None, Filters, GeoSQL, AdvancedGraphics, Filtering
	}
}
