/*
 * Holds one DatabaseProjectItem reference in ProjectItem and nothing else.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.Messages
{
    public class RowCountsLoaded
    {
        public DatabaseProjectItem ProjectItem;
    }
}
