namespace TeldaVan.DesignerTools
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using TeldaVan.Behaviours;

    /// <summary>
    /// The diagram's overview beside it: a small picture of the whole canvas, where a click scrolls the
    /// diagram to that place, and a slider that zooms the canvas.
    /// </summary>
    public class ZoomBox : UserControl
    {
        private readonly Rectangle _preview;
        private readonly Slider _slider;
        private readonly ScaleTransform _scale = new ScaleTransform(1, 1);
        private DesignerCanvas _canvas;

        public ZoomBox()
        {
            _preview = new Rectangle { Width = 160, Height = 120, Margin = new Thickness(3), Stroke = Brushes.Gray, StrokeThickness = 1, Fill = Brushes.White, Cursor = Cursors.Hand };
            _preview.MouseLeftButtonDown += OnPreviewMouseDown;
            _slider = new Slider { Minimum = 0.2, Maximum = 2, Value = 1, Margin = new Thickness(3), ToolTip = "Zoom" };
            _slider.ValueChanged += (s, e) => _scale.ScaleX = _scale.ScaleY = e.NewValue;
            Content = new StackPanel { Children = { _preview, _slider } };
        }

        /// <summary>
        /// The canvas shown and zoomed; the designer sets it when its canvas is loaded.
        /// </summary>
        public DesignerCanvas TaregtCanvas
        {
            get { return _canvas; }
            set
            {
                _canvas = value;
                if (_canvas == null)
                    return;
                _canvas.LayoutTransform = _scale;
                _preview.Fill = new VisualBrush(_canvas) { Stretch = Stretch.Uniform };
            }
        }

        /// <summary>
        /// Maps the click from the uniformly scaled picture back to the canvas and centres the view there.
        /// </summary>
        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var scroller = _canvas == null ? null : _canvas.GetVisualAncestor<ScrollViewer>();
            if (scroller == null || _canvas.ActualWidth <= 0 || _canvas.ActualHeight <= 0)
                return;
            double s = Math.Min(_preview.ActualWidth / _canvas.ActualWidth, _preview.ActualHeight / _canvas.ActualHeight);
            var pos = e.GetPosition(_preview);
            double x = (pos.X - (_preview.ActualWidth - _canvas.ActualWidth * s) / 2) / s;
            double y = (pos.Y - (_preview.ActualHeight - _canvas.ActualHeight * s) / 2) / s;
            scroller.ScrollToHorizontalOffset(x * _scale.ScaleX - scroller.ViewportWidth / 2);
            scroller.ScrollToVerticalOffset(y * _scale.ScaleY - scroller.ViewportHeight / 2);
        }
    }
}
