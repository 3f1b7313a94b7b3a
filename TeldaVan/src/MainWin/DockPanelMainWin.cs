using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Messages;

namespace TeldaVan.MainWin
{
    /// <summary>
    /// The main window's docking area. It keeps the workspace layout: which tools are shown, in
    /// which order, and the order of the open documents, saved as a list of content ids
    /// (&lt;Layout&gt;&lt;Tool ContentId="..."/&gt;&lt;Document ContentId="..."/&gt;&lt;/Layout&gt;) and restored through
    /// MainWindowModel.DeserializeContent.
    /// </summary>
    public class DockPanelMainWin :Controls.DockPanel
    {
        public DockPanelMainWin()
        {
            // The base constructor has already run here, so its dockManager can be themed.
            this.dockManager.Theme = new Xceed.Wpf.AvalonDock.Themes.AeroTheme(); 
            Messenger.Default.Register<LoadWorkspaceLayout>(this, HandleLoadLayout);
            Messenger.Default.Register<SaveWorkspaceLayout>(this, HandleSaveLayout);
        }

        /// <summary>
        /// The layout file when it exists and reads, otherwise the predefined layout (an embedded
        /// resource of this assembly). Tools that the layout does not name are hidden.
        /// </summary>
        private void HandleLoadLayout(LoadWorkspaceLayout msg)
        {
            var model = MainWindowModel.Instance;
            var xml = new XmlDocument();
            if (msg.LayoutFile != null && File.Exists(msg.LayoutFile))
            {
                // A malformed file (cut short by a crash while saving) is passed over, as
                // LoadDocuments passes over a malformed documents file.
                try
                {
                    xml.Load(msg.LayoutFile);
                }
                catch (XmlException)
                {
                    xml = new XmlDocument();
                }
            }
            if (xml.DocumentElement == null && msg.PredefinedLayoutName != null)
            {
                using (var stream = typeof(DockPanelMainWin).Assembly.GetManifestResourceStream(msg.PredefinedLayoutName))
                {
                    if (stream == null)
                        return;
                    xml.Load(stream);
                }
            }
            if (xml.DocumentElement == null)
            {
                return;
            }
            foreach (XmlElement item in xml.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                var contentId = item.GetAttribute("ContentId");
                if (item.Name == "Tool" && model.ToolsByName.ContainsKey(contentId))
                    model.DeserializeContent(contentId);
                if (item.Name == "Document" && model.AllDocuments.Any(x => x.ContentId == contentId) && !model.Documents.Any(x => x.ContentId == contentId))
                    model.DeserializeContent(contentId);
            }
            foreach (var tool in model.Tools.Where(x => !x.IsVisible).ToList())
            {
                model.Tools.Remove(tool);
            }
            model.RemoveDummyFiles();
        }

        private void HandleSaveLayout(SaveWorkspaceLayout msg)
        {
            if (msg.LayoutFile == null)
                return;
            var model = MainWindowModel.Instance;
            var xml = new XmlDocument();
            var root = xml.CreateElement("Layout");
            xml.AppendChild(root);
            foreach (var tool in model.Tools)
            {
                var elem = xml.CreateElement("Tool");
                elem.SetAttribute("ContentId", tool.ContentId);
                root.AppendChild(elem);
            }
            foreach (var doc in model.Documents)
            {
                var elem = xml.CreateElement("Document");
                elem.SetAttribute("ContentId", doc.ContentId);
                root.AppendChild(elem);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(msg.LayoutFile)));
            xml.Save(msg.LayoutFile);
        }
    }
}
