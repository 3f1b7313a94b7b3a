// Stand-in for Fluent.Ribbon's Backstage: the application menu page that, while IsOpen, covers the window below the ribbon's menu button.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Fluent
{
	public class Backstage : ContentControl
	{
		public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(Backstage),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((Backstage)d).Update()));

		public static readonly DependencyProperty HeaderProperty = Button.HeaderProperty.AddOwner(typeof(Backstage), new FrameworkPropertyMetadata("File"));

		BackstageAdorner _adorner;

		public bool IsOpen
		{
			get { return (bool)GetValue(IsOpenProperty); }
			set { SetValue(IsOpenProperty, value); }
		}

		public object Header
		{
			get { return GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		internal Ribbon Owner { get; set; }

		/// <summary>
		/// Shows or hides the page on the window's adorner layer; while the window is not loaded
		/// yet, the ribbon calls again once it is.
		/// </summary>
		internal void Update()
		{
			if (IsOpen && _adorner == null && Owner != null && Owner.IsLoaded)
			{
				Window window = Window.GetWindow(Owner);
				UIElement target = window == null ? null : window.Content as UIElement;
				AdornerLayer layer = target == null ? null : AdornerLayer.GetAdornerLayer(target);
				if (layer == null)
					return;
				_adorner = new BackstageAdorner(target, this, Owner.TopStrip);
				layer.Add(_adorner);
			}
			else if (!IsOpen && _adorner != null)
			{
				AdornerLayer layer = AdornerLayer.GetAdornerLayer(_adorner.AdornedElement);
				if (layer != null)
					layer.Remove(_adorner);
				_adorner.Detach();
				_adorner = null;
			}
		}

		sealed class BackstageAdorner : Adorner
		{
			readonly Backstage _page;
			readonly FrameworkElement _above;

			public BackstageAdorner(UIElement target, Backstage page, FrameworkElement above) : base(target)
			{
				_page = page;
				_above = above;
				AddVisualChild(page);
			}

			public void Detach()
			{
				RemoveVisualChild(_page);
			}

			Rect Area
			{
				get
				{
					Size size = AdornedElement.RenderSize;
					double top = 0;
					if (_above.IsLoaded && AdornedElement.IsAncestorOf(_above))
						top = Math.Max(0, _above.TranslatePoint(new Point(0, _above.ActualHeight), AdornedElement).Y);
					return new Rect(0, top, size.Width, Math.Max(0, size.Height - top));
				}
			}

			protected override int VisualChildrenCount
			{
				get { return 1; }
			}

			protected override Visual GetVisualChild(int index)
			{
				return _page;
			}

			protected override Size MeasureOverride(Size constraint)
			{
				_page.Measure(Area.Size);
				return AdornedElement.RenderSize;
			}

			protected override Size ArrangeOverride(Size finalSize)
			{
				_page.Arrange(Area);
				return finalSize;
			}

			protected override void OnRender(DrawingContext drawingContext)
			{
				drawingContext.DrawRectangle(_page.Background ?? Brushes.White, null, Area);
			}
		}
	}
}
