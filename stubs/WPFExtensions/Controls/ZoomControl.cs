// Stand-in for WPFExtensions' ZoomControl: a ContentControl whose content zooms with Ctrl+mouse wheel.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WPFExtensions.Controls
{
	public class ZoomControl : ContentControl
	{
		public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register("Zoom", typeof(double), typeof(ZoomControl),
			new FrameworkPropertyMetadata(1.0, (d, e) => ((ZoomControl)d).ApplyZoom()));

		public ZoomControl()
		{
			ClipToBounds = true;
		}

		public double Zoom
		{
			get { return (double)GetValue(ZoomProperty); }
			set { SetValue(ZoomProperty, value); }
		}

		protected override void OnContentChanged(object oldContent, object newContent)
		{
			base.OnContentChanged(oldContent, newContent);
			if (oldContent is FrameworkElement)
				((FrameworkElement)oldContent).ClearValue(LayoutTransformProperty);
			ApplyZoom();
		}

		protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
		{
			base.OnPreviewMouseWheel(e);
			if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
				return;
			Zoom = Math.Max(0.1, Math.Min(10, Zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1)));
			e.Handled = true;
		}

		void ApplyZoom()
		{
			FrameworkElement content = Content as FrameworkElement;
			if (content != null)
				content.LayoutTransform = new ScaleTransform(Zoom, Zoom);
		}
	}
}
