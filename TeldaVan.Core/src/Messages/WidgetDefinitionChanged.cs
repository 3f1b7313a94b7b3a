/*
 * Carries one string, ItemNameLower; nothing here enforces lower case.
 */
namespace TeldaVan.Core.Messages
{
    public class WidgetDefinitionChanged
    {
        public string ItemNameLower;
    }
}
