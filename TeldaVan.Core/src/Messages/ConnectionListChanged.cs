/*
 * Empty class with no members; its type alone serves as signal.
 */
namespace TeldaVan.Core.Messages
{
    public class ConnectionListChanged
    {
    }
}
