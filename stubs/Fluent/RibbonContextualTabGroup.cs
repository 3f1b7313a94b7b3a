// Stand-in for Fluent.Ribbon's RibbonContextualTabGroup: the title over tabs that only show in some context; its tabs follow its Visibility.
using System.Windows;
using System.Windows.Controls;

namespace Fluent
{
	public class RibbonContextualTabGroup : ContentControl
	{
		public static readonly DependencyProperty HeaderProperty = Button.HeaderProperty.AddOwner(typeof(RibbonContextualTabGroup),
			new FrameworkPropertyMetadata(null, (d, e) => ((RibbonContextualTabGroup)d).Content = e.NewValue));

		public RibbonContextualTabGroup()
		{
			Padding = new Thickness(8, 1, 8, 1);
		}

		public object Header
		{
			get { return GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}
	}
}
