using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// Placeholder shown while a widget loads, or when its miner has nothing to show for the
    /// selected objects.
    /// </summary>
    public class NoDataWidgetModel : WidgetModel
    {
        public NoDataWidgetModel(WidgetMinerBase widgetMiner, List<AppObject> objects, IWidgetContainer container = null)
            : base(widgetMiner, objects)
        {
            Container = container;
        }
    }
}
