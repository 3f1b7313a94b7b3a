// Stand-in for Fluent.Ribbon's Button: a WPF Button showing Header and Icon by its SizeDefinition.
using System.Windows;
using System.Windows.Media;

namespace Fluent
{
	public class Button : System.Windows.Controls.Button
	{
		public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(object), typeof(Button),
			new FrameworkPropertyMetadata(null, FaceChanged));

		public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(object), typeof(Button),
			new FrameworkPropertyMetadata(null, FaceChanged));

		public static readonly DependencyProperty SizeDefinitionProperty = DependencyProperty.Register("SizeDefinition", typeof(RibbonControlSizeDefinition), typeof(Button),
			new FrameworkPropertyMetadata(null, FaceChanged));

		public Button()
		{
			Background = Brushes.Transparent;
			BorderThickness = new Thickness(0);
			Padding = new Thickness(2);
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

		internal static void FaceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			RibbonFace.Update((System.Windows.Controls.ContentControl)d);
		}
	}
}
