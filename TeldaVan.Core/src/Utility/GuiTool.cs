using System;
using System.Text;
using System.Windows;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Clipboard helpers. The data stays on the clipboard after the program exits.
    /// </summary>
    public static class GuiTool
    {
        public static void CopyToClipboard(string text)
        {
            Clipboard.SetDataObject(text ?? "", true);
        }

        /// <summary>
        /// Puts the HTML fragment on the clipboard in the Windows HTML format, which needs a header
        /// of UTF-8 byte offsets, and the same markup as plain text.
        /// </summary>
        public static void CopyHtmlToClipboard(string html)
        {
            const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            const string prefix = "<html><body>\r\n<!--StartFragment-->";
            const string suffix = "<!--EndFragment-->\r\n</body></html>";
            html = html ?? "";
            int headerLength = String.Format(header, 0, 0, 0, 0).Length;
            int startFragment = headerLength + Encoding.UTF8.GetByteCount(prefix);
            int endFragment = startFragment + Encoding.UTF8.GetByteCount(html);
            int endHtml = endFragment + Encoding.UTF8.GetByteCount(suffix);
            string content = String.Format(header, headerLength, endHtml, startFragment, endFragment) + prefix + html + suffix;

            var data = new DataObject();
            data.SetData(DataFormats.Html, content);
            data.SetData(DataFormats.UnicodeText, html);
            Clipboard.SetDataObject(data, true);
        }
    }
}
