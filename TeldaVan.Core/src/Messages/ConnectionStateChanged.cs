/*
 * Carries one DatabaseProjectItem reference in its public ProjectItem field only.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.Messages
{
    public class ConnectionStateChanged
    {
        public DatabaseProjectItem ProjectItem;
    }
}
