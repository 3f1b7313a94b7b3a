// Stand-in for Fluent.Ribbon's DropDownButton: a button that opens its Items in a menu below it, raising DropDownOpened first.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace Fluent
{
	/// <summary>
	/// In this stub, Items belong to a ContextMenu and the menu opens while IsChecked is true; in
	/// Fluent.Ribbon, DropDownButton is itself an ItemsControl and opens through IsDropDownOpen.
	/// </summary>
	[ContentProperty("Items")]
	public class DropDownButton : ToggleButton
	{
		public static readonly DependencyProperty HeaderProperty = Button.HeaderProperty.AddOwner(typeof(DropDownButton),
			new FrameworkPropertyMetadata(null, Button.FaceChanged));

		public static readonly DependencyProperty IconProperty = Button.IconProperty.AddOwner(typeof(DropDownButton),
			new FrameworkPropertyMetadata(null, Button.FaceChanged));

		public static readonly DependencyProperty SizeDefinitionProperty = Button.SizeDefinitionProperty.AddOwner(typeof(DropDownButton),
			new FrameworkPropertyMetadata(null, Button.FaceChanged));

		readonly ContextMenu _menu = new ContextMenu();

		public event EventHandler DropDownOpened;

		public DropDownButton()
		{
			Background = Brushes.Transparent;
			BorderThickness = new Thickness(0);
			Padding = new Thickness(2);
			_menu.PlacementTarget = this;
			_menu.Placement = PlacementMode.Bottom;
			_menu.SetBinding(DataContextProperty, new Binding("DataContext") { Source = this });
			_menu.Closed += (s, e) => IsChecked = false;
			// A click on a button in the list is the choice, so the list closes.
			_menu.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => _menu.IsOpen = false));
		}

		public object Header
		{
			get { return GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		public object Icon
		{
			get { return GetValue(IconProperty); }
			set { SetValue(IconProperty, value); }
		}

		public RibbonControlSizeDefinition SizeDefinition
		{
			get { return (RibbonControlSizeDefinition)GetValue(SizeDefinitionProperty); }
			set { SetValue(SizeDefinitionProperty, value); }
		}

		public ItemCollection Items
		{
			get { return _menu.Items; }
		}

		protected override void OnChecked(RoutedEventArgs e)
		{
			base.OnChecked(e);
			if (DropDownOpened != null)
				DropDownOpened(this, EventArgs.Empty);
			_menu.IsOpen = true;
		}

		protected override void OnUnchecked(RoutedEventArgs e)
		{
			base.OnUnchecked(e);
			_menu.IsOpen = false;
		}
	}
}
