using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// Shown instead of a widget whose loading failed: the message, and for an exception its full
    /// text.
    /// </summary>
    public class ErrorWidgetModel : WidgetModel
    {
        public ErrorWidgetModel(WidgetMinerBase widgetMiner, Exception error, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            Message = error.Message;
            Detail = error.ToString();
        }

        public ErrorWidgetModel(WidgetMinerBase widgetMiner, string message, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            Message = message;
            Detail = message;
        }

        public string Message { get; private set; }
        public string Detail { get; private set; }
    }
}
