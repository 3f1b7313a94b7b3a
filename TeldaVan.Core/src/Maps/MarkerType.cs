/*
 * Shapes available for drawing map markers.
 */
namespace TeldaVan.Core.Maps
{
	public enum MarkerType
	{
		Circle,
		Square,
		Triangle,
		Cross,
		Plus,
		Star,
	}
}
