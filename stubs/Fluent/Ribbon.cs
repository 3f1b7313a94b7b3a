// Stand-in for Fluent.Ribbon's Ribbon: the menu button (Backstage) and contextual group titles above a row of ribbon tabs.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace Fluent
{
	[ContentProperty("Tabs")]
	public class Ribbon : Control
	{
		static readonly ItemsPanelTemplate GroupsPanel = (ItemsPanelTemplate)XamlReader.Parse(
			"<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Orientation='Horizontal'/></ItemsPanelTemplate>");

		readonly DockPanel _root = new DockPanel();
		readonly DockPanel _top = new DockPanel();
		readonly ToggleButton _menuButton = new ToggleButton { Padding = new Thickness(12, 2, 12, 2), Visibility = Visibility.Collapsed };
		readonly TabControl _tabs = new TabControl();
		readonly ObservableCollection<RibbonContextualTabGroup> _contextualGroups = new ObservableCollection<RibbonContextualTabGroup>();
		UIElement _menu;

		public Ribbon()
		{
			DockPanel.SetDock(_top, Dock.Top);
			DockPanel.SetDock(_menuButton, Dock.Left);
			_top.Children.Add(_menuButton);
			_top.Children.Add(new ItemsControl { ItemsSource = _contextualGroups, ItemsPanel = GroupsPanel, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
			_root.Children.Add(_top);
			_root.Children.Add(_tabs);
			AddVisualChild(_root);
			Loaded += (s, e) => UpdateBackstage();
		}

		/// <summary>The tabs (RibbonTabItem) in their order.</summary>
		public ItemCollection Tabs
		{
			// Tabs here is the TabControl's ItemCollection, while in Fluent.Ribbon it is an
			// ObservableCollection of RibbonTabItem.
			get { return _tabs.Items; }
		}

		public ObservableCollection<RibbonContextualTabGroup> ContextualGroups
		{
			get { return _contextualGroups; }
		}

		public RibbonTabItem SelectedTabItem
		{
			get { return _tabs.SelectedItem as RibbonTabItem; }
			set { _tabs.SelectedItem = value; }
		}

		public int SelectedTabIndex
		{
			get { return _tabs.SelectedIndex; }
			set { _tabs.SelectedIndex = value; }
		}

		/// <summary>
		/// The application menu, normally a Backstage: its Header is the menu button, and the button
		/// opens and closes it.
		/// </summary>
		public UIElement Menu
		{
			get { return _menu; }
			set
			{
				if (_menu != null)
				{
					RemoveLogicalChild(_menu);
					if (_menu is Backstage)
						((Backstage)_menu).Owner = null;
				}
				_menu = value;
				BindingOperations.ClearBinding(_menuButton, ToggleButton.IsCheckedProperty);
				BindingOperations.ClearBinding(_menuButton, ContentControl.ContentProperty);
				// In this stub, a Menu that is not a Backstage becomes a logical child only and is
				// never drawn, because the menu button stays collapsed; Fluent.Ribbon places the
				// Menu element in its own template.
				_menuButton.Visibility = _menu is Backstage ? Visibility.Visible : Visibility.Collapsed;
				if (_menu != null)
					AddLogicalChild(_menu);
				Backstage backstage = _menu as Backstage;
				if (backstage != null)
				{
					backstage.Owner = this;
					_menuButton.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsOpen") { Source = backstage, Mode = BindingMode.TwoWay });
					_menuButton.SetBinding(ContentControl.ContentProperty, new Binding("Header") { Source = backstage });
					UpdateBackstage();
				}
			}
		}

		/// <summary>The strip the open backstage leaves uncovered, so its button can close it.</summary>
		internal FrameworkElement TopStrip
		{
			get { return _top; }
		}

		void UpdateBackstage()
		{
			if (_menu is Backstage)
				((Backstage)_menu).Update();
		}

		protected override IEnumerator LogicalChildren
		{
			get { return (_menu == null ? new object[0] : new object[] { _menu }).GetEnumerator(); }
		}

		protected override int VisualChildrenCount
		{
			get { return 1; }
		}

		protected override Visual GetVisualChild(int index)
		{
			return _root;
		}
	}
}
