/*
 * Geometry kinds; Line and Point alias Linestring and Points values.
 */
namespace TeldaVan.Core.Maps
{
	public enum GeoObjectType
	{
		Points,
		Linestring,
		Polygon,
		Line = Linestring,
		Point = Points
	}
}
