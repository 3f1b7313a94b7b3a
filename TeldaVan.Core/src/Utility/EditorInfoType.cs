/*
 * Editor kind read from script content; RelatedDataSync selects sync editor.
 */
namespace TeldaVan.Core.Utility
{
	public enum EditorInfoType
	{
		None, RelatedDataSync
	}
}
