// Stand-in for AvalonDock's themes: the value of DockingManager.Theme.
namespace Xceed.Wpf.AvalonDock.Themes
{
	public abstract class Theme
	{
	}

	public class AeroTheme : Theme
	{
	}
}
