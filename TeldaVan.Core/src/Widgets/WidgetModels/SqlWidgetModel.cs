using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;
using ICSharpCode.AvalonEdit.Document;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// SQL generated for the selected objects (SqlWidgetMiner fills the document).
    /// </summary>
    public class SqlWidgetModel : WidgetModel
    {
        public SqlWidgetModel(WidgetMinerBase widgetMiner, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            Document = new TextDocument();
        }

        public TextDocument Document { get; private set; }
    }
}
