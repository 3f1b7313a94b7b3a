/*
 * Formats a byte array into text once, in the constructor, and keeps it in a TextDocument for the
 * editor; FormatHex is static and can be called on its own.
 */
using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.WidgetMiners;
using System.Text;
using ICSharpCode.AvalonEdit.Document;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// Bytes of the selected cell as a hex dump: offset, 16 bytes in hex, then the printable
    /// characters.
    /// </summary>
    public class HexaCellWidgetModel : WidgetModel
    {
        public HexaCellWidgetModel(byte[] data, WidgetMinerBase widgetMiner, CellDataAppObject cell, List<AppObject> objects)
            : base(widgetMiner, objects)
        {
            // Null data becomes an empty array, so the text is "" because the loop never runs.
            Document = new TextDocument { Text = FormatHex(data ?? new byte[0]) };
        }

        public TextDocument Document { get; private set; }

        public static string FormatHex(byte[] data)
        {
            var sb = new StringBuilder();
            // Each pass writes one line of up to 16 bytes; for example, 20 bytes give lines at
            // offsets 00000000 and 00000010.
            for (int line = 0; line < data.Length; line += 16)
            {
                sb.Append(line.ToString("X8")).Append("  ");
                for (int i = line; i < line + 16; i++)
                {
                    // Positions past the end get three spaces, so the character column of a short
                    // last line stays aligned.
                    sb.Append(i < data.Length ? data[i].ToString("X2") + " " : "   ");
                    // The extra space after the eighth byte splits the hex into two groups of
                    // eight.
                    if (i == line + 7)
                        sb.Append(' ');
                }
                sb.Append(' ');
                for (int i = line; i < line + 16 && i < data.Length; i++)
                    sb.Append(data[i] >= 32 && data[i] < 127 ? (char)data[i] : '.');
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
