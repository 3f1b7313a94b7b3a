using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.MainWin
{
    public class DockPanelMainWin :Controls.DockPanel
    {
        public DockPanelMainWin()
        {
            // The base constructor has already run here, so its dockManager can be themed.
            this.dockManager.Theme = new Xceed.Wpf.AvalonDock.Themes.AeroTheme(); 
        }
    }
}
