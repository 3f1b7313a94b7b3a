// Stand-in for the Xceed WPF Toolkit's WatermarkTextBox: a TextBox that shows Watermark while it is empty and unfocused.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
	public class WatermarkTextBox : TextBox
	{
		public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register("Watermark", typeof(object), typeof(WatermarkTextBox),
			new FrameworkPropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).UpdateWatermark()));

		public object Watermark
		{
			get { return GetValue(WatermarkProperty); }
			set { SetValue(WatermarkProperty, value); }
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			UpdateWatermark();
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			UpdateWatermark();
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);
			UpdateWatermark();
		}

		/// <summary>
		/// The watermark is painted as the background, so the text box keeps its own template.
		/// </summary>
		void UpdateWatermark()
		{
			if (Watermark == null || !String.IsNullOrEmpty(Text) || IsKeyboardFocused)
			{
				ClearValue(BackgroundProperty);
				return;
			}
			UIElement mark = Watermark as UIElement ?? new TextBlock { Text = Convert.ToString(Watermark), Foreground = Brushes.Gray, Margin = new Thickness(3, 1, 3, 1) };
			Background = new VisualBrush(mark) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center };
		}
	}
}
