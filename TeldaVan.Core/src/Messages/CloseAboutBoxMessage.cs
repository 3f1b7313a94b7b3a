/*
 * Message class with no members; receivers can act only on its type.
 */
namespace TeldaVan.Core.Messages
{
    public class CloseAboutBoxMessage
    {
    }
}
