/*
 * Integer distances and widths for diagram layout, kept together as named constants.
 */
namespace TeldaVan.DesignerTools
{
    public class LayoutConstants
    {
        public const int MinVerticalDistance = 32;
        public const int MinHorizontalDistance = 40;

        public const int MaxDiagramWidth = 1000; 
        public const int PolygonExtensionWidth = 25;
        public const int PolygonBusWidth = 10;
    }
}
