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
		double _zoom = 1;

		public ZoomControl()
		{
			ClipToBounds = true;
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
			// Each notch scales by 1.1, clamped to 0.1–10. The library's control zooms about the
			// mouse point and can also pan.
			_zoom = Math.Max(0.1, Math.Min(10, _zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1)));
			ApplyZoom();
			e.Handled = true;
		}

		void ApplyZoom()
		{
			FrameworkElement content = Content as FrameworkElement;
			if (content != null)
				content.LayoutTransform = new ScaleTransform(_zoom, _zoom);
		}
	}
}
