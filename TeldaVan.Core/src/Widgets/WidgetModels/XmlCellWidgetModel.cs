using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;
using ICSharpCode.AvalonEdit.Document;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// XML value of the selected cell, shown in the XML editor.
    /// </summary>
    public class XmlCellWidgetModel : WidgetModel
    {
        public XmlCellWidgetModel(string text, WidgetMinerBase widgetMiner, CellDataAppObject cell, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            Document = new TextDocument { Text = text ?? "" };
        }

        public TextDocument Document { get; private set; }
    }
}
