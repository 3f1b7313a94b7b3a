// Stand-in for Fluent.Ribbon's RibbonTabItem: a ribbon tab holding group boxes side by side, optionally in a contextual group.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Fluent
{
	[ContentProperty("Groups")]
	public class RibbonTabItem : TabItem
	{
		public static readonly DependencyProperty GroupProperty = DependencyProperty.Register("Group", typeof(RibbonContextualTabGroup), typeof(RibbonTabItem),
			new FrameworkPropertyMetadata(null, (d, e) => ((RibbonTabItem)d).OnGroupChanged((RibbonContextualTabGroup)e.NewValue)));

		static readonly ItemsPanelTemplate GroupsPanel = (ItemsPanelTemplate)XamlReader.Parse(
			"<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Orientation='Horizontal'/></ItemsPanelTemplate>");

		readonly ObservableCollection<RibbonGroupBox> _groups = new ObservableCollection<RibbonGroupBox>();

		public RibbonTabItem()
		{
			Content = new ItemsControl { ItemsSource = _groups, ItemsPanel = GroupsPanel };
		}

		public ObservableCollection<RibbonGroupBox> Groups
		{
			get { return _groups; }
		}

		/// <summary>
		/// The contextual group the tab belongs to; the tab is shown only while the group is.
		/// </summary>
		public RibbonContextualTabGroup Group
		{
			get { return (RibbonContextualTabGroup)GetValue(GroupProperty); }
			set { SetValue(GroupProperty, value); }
		}

		void OnGroupChanged(RibbonContextualTabGroup group)
		{
			if (group == null)
				BindingOperations.ClearBinding(this, VisibilityProperty);
			else
				SetBinding(VisibilityProperty, new Binding("Visibility") { Source = group });
		}
	}
}
