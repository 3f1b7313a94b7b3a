// Stand-in for AvalonDock's layout content elements: the wrapper the docking manager keeps for each shown document or tool.
namespace Xceed.Wpf.AvalonDock.Layout
{
	public abstract class LayoutContent
	{
		/// <summary>The item of DocumentsSource or AnchorablesSource that this element shows.</summary>
		public object Content { get; internal set; }

		System.Windows.Controls.ContentPresenter _view;

		/// <summary>The element showing Content by its implicit DataTemplate; one per element, so each document keeps its own
		/// view (and the view's state) while other tabs are shown.</summary>
		public System.Windows.Controls.ContentPresenter View
		{
			get { return _view ?? (_view = new System.Windows.Controls.ContentPresenter { Content = Content }); }
		}
	}

	public class LayoutDocument : LayoutContent
	{
	}

	public class LayoutAnchorable : LayoutContent
	{
	}
}
