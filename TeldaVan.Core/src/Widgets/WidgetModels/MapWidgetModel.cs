using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;
using TeldaVan.Core.Maps;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// Geographic objects shown on a map; a newer map of the same view replaces the data in place,
    /// so the map keeps its position.
    /// </summary>
    public class MapWidgetModel : WidgetModel
    {
        public MapWidgetModel(WidgetMinerBase widgetMiner, MapModel mapModel, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            MapModel = mapModel;
        }

        public MapModel MapModel { get; private set; }

        public override void ReplaceData(WidgetModel model)
        {
            base.ReplaceData(model);
            var map = model as MapWidgetModel;
            if (map != null)
            {
                MapModel = map.MapModel;
                NotifyChanged("MapModel");
            }
        }
    }
}
