// Stand-in for Fluent.Ribbon's Spinner: a number box with Header and up/down buttons, its Value being RangeBase's.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Fluent
{
	public class Spinner : RangeBase
	{
		static readonly ControlTemplate SpinnerTemplate = (ControlTemplate)XamlReader.Parse(
			"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='RangeBase'>" +
			"<DockPanel Margin='2'>" +
			"<ContentPresenter DockPanel.Dock='Left' VerticalAlignment='Center' Margin='0,0,4,0' Content='{Binding Header, RelativeSource={RelativeSource TemplatedParent}}'/>" +
			"<UniformGrid DockPanel.Dock='Right' Rows='2'>" +
			"<RepeatButton Name='PART_Up' Content='&#x25B4;' Padding='3,0' FontSize='8' Focusable='False'/>" +
			"<RepeatButton Name='PART_Down' Content='&#x25BE;' Padding='3,0' FontSize='8' Focusable='False'/>" +
			"</UniformGrid>" +
			"<TextBox MinWidth='40' VerticalContentAlignment='Center' Text='{Binding Value, RelativeSource={RelativeSource TemplatedParent}}'/>" +
			"</DockPanel>" +
			"</ControlTemplate>");

		public static readonly DependencyProperty HeaderProperty = Button.HeaderProperty.AddOwner(typeof(Spinner));

		public Spinner()
		{
			Maximum = double.MaxValue;
			SmallChange = 1;
			Template = SpinnerTemplate;
		}

		public object Header
		{
			get { return GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			ButtonBase up = GetTemplateChild("PART_Up") as ButtonBase;
			ButtonBase down = GetTemplateChild("PART_Down") as ButtonBase;
			// Each arrow click steps Value by RangeBase's SmallChange, which the constructor sets
			// to 1. Fluent.Ribbon's Spinner steps by its own Increment property instead.
			if (up != null)
				up.Click += (s, e) => Value += SmallChange;
			if (down != null)
				down.Click += (s, e) => Value -= SmallChange;
		}
	}
}
