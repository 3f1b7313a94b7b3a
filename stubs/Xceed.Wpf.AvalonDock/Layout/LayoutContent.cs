// Stand-in for AvalonDock's layout content elements: the wrapper the docking manager keeps for each shown document or tool.
namespace Xceed.Wpf.AvalonDock.Layout
{
	public abstract class LayoutContent
	{
		/// <summary>The item of DocumentsSource or AnchorablesSource that this element shows.</summary>
		public object Content { get; internal set; }
	}

	public class LayoutDocument : LayoutContent
	{
	}

	public class LayoutAnchorable : LayoutContent
	{
	}
}
