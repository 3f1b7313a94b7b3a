/*
 * Declares no fields or methods; an instance holds no information.
 */
namespace TeldaVan.Core.Messages
{
    public class ReloadFavorites
    {
    }
}
