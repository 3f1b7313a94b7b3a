/*
 * Marker styles: none, or a squiggly underline beneath the range.
 */
namespace TeldaVan.Core.Editors
{
	public enum TextMarkerType
	{
		None,
		SquigglyUnderline
	}
}
