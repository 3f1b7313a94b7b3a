/*
 * ReloadProjectItems<T> passes typeof(T) to the base, so receivers can read ProjectItemType
 * without knowing T; for example ReloadProjectItems<DbshProjectItem> stores
 * typeof(DbshProjectItem).
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.Messages
{
    public class ReloadProjectItemsBase
    {
        public ReloadProjectItemsBase(Type projectItemType)
        {
            ProjectItemType = projectItemType;
        }
        public Type ProjectItemType;
    }
    
    public class ReloadProjectItems<T> : ReloadProjectItemsBase
        where T : ProjectItemBase
    {
        public ReloadProjectItems() : base(typeof(T))
        {
        }
    }
}
