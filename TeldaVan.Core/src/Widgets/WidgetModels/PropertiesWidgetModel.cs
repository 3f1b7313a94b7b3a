using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// Name-value pairs in groups, as a property list (user widgets of the Properties kind and the
    /// row values of a cell's table).
    /// </summary>
    public class PropertiesWidgetModel : WidgetModel
    {
        public PropertiesWidgetModel(WidgetMinerBase widgetMiner, List<Item> items, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            Items = items;
        }

        public List<Item> Items { get; private set; }

        /// <summary>
        /// One property; the cache key names the object it was read for.
        /// </summary>
        public class Item
        {
            public Item(string targetCacheKey)
            {
                TargetCacheKey = targetCacheKey;
            }

            public string TargetCacheKey { get; private set; }
            public string Name { get; set; }
            public string Value { get; set; }
            public string Group { get; set; }
        }
    }
}
