/*
 * Carries a ServerProjectItem set once by the constructor; the field is readonly, so it cannot be
 * reassigned afterwards.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.Messages
{
    public class ServerConnectionLoaded
    {
        public readonly ServerProjectItem Item;

        public ServerConnectionLoaded(ServerProjectItem item)
        {
            Item = item;
        }
    }
}
