/*
 * Load state of a server's database list; Connecting is default.
 */
namespace TeldaVan.Core.Project
{
    public enum ServerConnectionStatus
    {
        Connecting,
        Ok,
        Error
    }
}
