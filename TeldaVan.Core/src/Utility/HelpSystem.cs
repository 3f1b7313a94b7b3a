using System;
using System.Diagnostics;
using System.IO;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Opens a help page with the shell: the page from the Docs folder beside the program when it
    /// is there, such as Docs/filters.html, otherwise the same page on the product web site.
    /// </summary>
    public static class HelpSystem
    {
        public static void OpenHelp(HelpTopic topic)
        {
            OpenHelp(topic == HelpTopic.None ? null : topic.ToString());
        }

        /// <summary>
        /// A null or empty topic opens the help index.
        /// </summary>
        public static void OpenHelp(string topic)
        {
            string page = String.IsNullOrEmpty(topic) ? "index" : topic.ToLowerInvariant();
            string localFile = Path.Combine(Directories.DocsDirectory, page + ".html");
            string target = System.IO.File.Exists(localFile) ? localFile : AppInfoEx.HttpWebHome + "/help/" + page;
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
    }
}
