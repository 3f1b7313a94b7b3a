// Stand-in for the look of Fluent.Ribbon's buttons: icon and header laid out by the control's size.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Fluent
{
	internal static class RibbonFace
	{
		/// <summary>
		/// Large: big icon over the header; Middle: small icon beside it; Small: the icon alone
		/// (the header when there is no icon). The size used is the one for plenty of room.
		/// </summary>
		internal static void Update(ContentControl control)
		{
			Panel old = control.Content as Panel;
			if (old != null)
				old.Children.Clear();
			object header = control.GetValue(Button.HeaderProperty);
			object icon = control.GetValue(Button.IconProperty);
			RibbonControlSizeDefinition definition = (RibbonControlSizeDefinition)control.GetValue(Button.SizeDefinitionProperty);
			RibbonControlSize size = definition == null ? RibbonControlSize.Large : definition.Large;

			StackPanel face = new StackPanel { Orientation = size == RibbonControlSize.Large ? Orientation.Vertical : Orientation.Horizontal };
			if (icon != null)
			{
				UIElement iconElement = icon as UIElement;
				if (iconElement == null)
				{
					double side = size == RibbonControlSize.Large ? 32 : 16;
					Image image = new Image { Width = side, Height = side, Margin = new Thickness(2) };
					image.SetBinding(Image.SourceProperty, new Binding("Icon") { Source = control });
					iconElement = image;
				}
				face.Children.Add(iconElement);
			}
			if (header != null && (size != RibbonControlSize.Small || icon == null))
			{
				UIElement headerElement = header as UIElement ?? new TextBlock
				{
					Text = Convert.ToString(header),
					TextAlignment = TextAlignment.Center,
					TextWrapping = size == RibbonControlSize.Large ? TextWrapping.Wrap : TextWrapping.NoWrap,
					MaxWidth = size == RibbonControlSize.Large ? 80 : double.PositiveInfinity,
					VerticalAlignment = VerticalAlignment.Center,
					Margin = new Thickness(2, 0, 2, 0)
				};
				face.Children.Add(headerElement);
			}
			control.Content = face;
		}
	}
}
