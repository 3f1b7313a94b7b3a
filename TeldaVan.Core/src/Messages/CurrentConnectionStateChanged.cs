using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Reload current connection items with status
    /// </summary>
    public class CurrentConnectionStateChanged
    {
    }
}
