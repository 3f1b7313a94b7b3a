/*
 * Makes an Image act as a flat command button. Releasing the left mouse button runs the bound
 * Command with CommandParameter once CanExecute allows it. While the pointer is over the control,
 * a coloured rectangle is drawn behind the picture.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TeldaVan.Controls
{
	public class QuickImageButton : Image
	{
		public static readonly DependencyProperty CommandProperty =
			DependencyProperty.Register("Command", typeof(ICommand), typeof(QuickImageButton),
																	 new FrameworkPropertyMetadata(null));

		public static readonly DependencyProperty CommandParameterProperty =
			DependencyProperty.Register("CommandParameter", typeof(object), typeof(QuickImageButton),
																	 new FrameworkPropertyMetadata(null));
		bool _isHover;
		protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseLeftButtonUp(e);
			var cmd = Command;
			if (cmd != null)
			{
				var par = CommandParameter;
				// The parameter is read and checked now, and the same value is captured for the
				// deferred call.
				if (cmd.CanExecute(par))
				{
					// Execution is posted at ApplicationIdle priority, so it runs after the
					// dispatcher has finished the current input and higher-priority work, not
					// inside this mouse handler.
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
					                                                                             	{
					                                                                             		cmd.Execute(par);
					                                                                             	}));
				}
			}
		}

		protected override void OnMouseEnter(MouseEventArgs e)
		{
			base.OnMouseEnter(e);
			_isHover = true;
			// Forces OnRender to run again, so the hover background follows _isHover.
			InvalidateVisual();
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			_isHover = false;
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext dc)
		{
			if (_isHover)
			{
				// Drawn before base.OnRender, so the image paints over the rectangle.
				dc.DrawRectangle(Brushes.DarkTurquoise, null, new Rect(new Size(ActualWidth, ActualHeight)));
			}
			base.OnRender(dc);
		}

		public ICommand Command
		{
			get
			{
				return (ICommand)GetValue(CommandProperty);
			}
			set
			{
				SetValue(CommandProperty, value);
			}
		}

		public object CommandParameter
		{
			get
			{
				return GetValue(CommandParameterProperty);
			}
			set
			{
				SetValue(CommandParameterProperty, value);
			}
		}

	}
}
