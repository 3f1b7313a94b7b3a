/*
 * Declares no fields, so an instance carries nothing beyond type.
 */
namespace TeldaVan.Core.Messages
{
    public class CurrentRowCountsLoaded
    {
    }
}
