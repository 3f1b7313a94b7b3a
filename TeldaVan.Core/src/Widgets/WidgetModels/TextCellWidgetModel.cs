/*
 * Puts cell text into a TextDocument, with null becoming an empty text. The single-cell
 * constructor forwards to the list constructor with null lists.
 */
using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;
using ICSharpCode.AvalonEdit.Document;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// Text of the selected cell, or of several single-line cells joined one per line.
    /// </summary>
    public class TextCellWidgetModel : WidgetModel
    {
        public TextCellWidgetModel(string text, WidgetMinerBase widgetMiner, CellDataAppObject cell, List<AppObject> objects)
            : this(text, widgetMiner, null, null, objects)
        {
        }

        public TextCellWidgetModel(string text, WidgetMinerBase widgetMiner, List<CellDataAppObject> cells, List<string> texts, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            // The document is built only from text, so the caller must join several cells into
            // that one string beforehand.
            Document = new TextDocument { Text = text ?? "" };
        }

        public TextDocument Document { get; private set; }
    }
}
