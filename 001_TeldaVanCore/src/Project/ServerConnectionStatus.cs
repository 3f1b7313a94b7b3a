namespace TeldaVan.Core.Project
{
    public enum ServerConnectionStatus
    {
        Connecting,
        Ok,
        Error
    }
}
