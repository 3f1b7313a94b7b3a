// Stand-in for Fluent.Ribbon's CheckBox: a WPF CheckBox whose content is its Header.
using System.Windows;

namespace Fluent
{
	public class CheckBox : System.Windows.Controls.CheckBox
	{
		public static readonly DependencyProperty HeaderProperty = Button.HeaderProperty.AddOwner(typeof(CheckBox),
			new FrameworkPropertyMetadata(null, (d, e) => ((CheckBox)d).Content = e.NewValue));

		public static readonly DependencyProperty SizeDefinitionProperty = Button.SizeDefinitionProperty.AddOwner(typeof(CheckBox));

		public object Header
		{
			get { return GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		public RibbonControlSizeDefinition SizeDefinition
		{
			get { return (RibbonControlSizeDefinition)GetValue(SizeDefinitionProperty); }
			set { SetValue(SizeDefinitionProperty, value); }
		}
	}
}
