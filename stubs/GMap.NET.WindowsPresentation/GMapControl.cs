// Stand-in for GMap.NET's WPF GMapControl: a Web-Mercator tile map with draggable view, wheel zoom and markers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GMap.NET.MapProviders;
using GMap.NET.Projections;

namespace GMap.NET.WindowsPresentation
{
	/// <summary>
	/// Derives from Control, painting tiles in OnRender and marker shapes on one Canvas. GMap.NET's
	/// GMapControl is an ItemsControl whose Zoom is a dependency property, but Zoom here is a plain
	/// property that cannot be bound or animated.
	/// </summary>
	public class GMapControl : Control
	{
		readonly Canvas _canvas = new Canvas();
		readonly Dictionary<string, ImageSource> _tiles = new Dictionary<string, ImageSource>();
		GMapProvider _provider = GMapProviders.OpenStreetMap;
		PointLatLng _position;
		double _zoom = 2;
		bool _updateScheduled;
		Point? _dragStart;
		double _dragX, _dragY;

		public GMapControl()
		{
			Markers = new ObservableCollection<GMapMarker>();
			Markers.CollectionChanged += Markers_CollectionChanged;
			MaxZoom = 17;
			MinZoom = 2;
			DragButton = MouseButton.Right;
			ShowCenter = true;
			Focusable = true;
			ClipToBounds = true;
			Background = Brushes.WhiteSmoke;
			AddVisualChild(_canvas);
		}

		public event MapZoomChanged OnMapZoomChanged;

		public ObservableCollection<GMapMarker> Markers { get; private set; }

		public MouseButton DragButton { get; set; }

		public int MaxZoom { get; set; }

		public int MinZoom { get; set; }

		/// <summary>
		/// Draws a small cross at the centre of the view.
		/// </summary>
		public bool ShowCenter { get; set; }

		public GMapProvider MapProvider
		{
			get { return _provider; }
			set
			{
				_provider = value ?? GMapProviders.OpenStreetMap;
				_tiles.Clear();
				InvalidateVisual();
			}
		}

		/// <summary>
		/// The geographic point at the centre of the view.
		/// </summary>
		public PointLatLng Position
		{
			get { return _position; }
			set
			{
				_position = new PointLatLng(Math.Min(Math.Max(value.Lat, MercatorProjection.MinLatitude), MercatorProjection.MaxLatitude), value.Lng);
				ViewChanged();
			}
		}

		/// <summary>
		/// The zoom level, kept between MinZoom and MaxZoom; tiles are drawn at its whole part.
		/// </summary>
		public double Zoom
		{
			get { return _zoom; }
			set
			{
				var z = Math.Min(Math.Max(value, MinZoom), MaxZoom);
				if (z == _zoom)
					return;
				_zoom = z;
				ViewChanged();
				if (OnMapZoomChanged != null)
					OnMapZoomChanged();
			}
		}

		/// <summary>
		/// Tiles are drawn at this whole level with no stretching, so a fractional Zoom shows the
		/// map at the lower level's scale. GMap.NET's WPF control scales the map by the fraction.
		/// </summary>
		int Level
		{
			get { return (int)Math.Floor(_zoom); }
		}

		MercatorProjection Projection
		{
			get { return _provider.Projection; }
		}

		/// <summary>
		/// The screen pixel of a geographic point: its map pixel less the map pixel of the view's top-left corner.
		/// </summary>
		public GPoint FromLatLngToLocal(PointLatLng point)
		{
			double x, y, cx, cy;
			Projection.FromLatLngToPixel(point.Lat, point.Lng, Level, out x, out y);
			Projection.FromLatLngToPixel(_position.Lat, _position.Lng, Level, out cx, out cy);
			return new GPoint((long)Math.Round(x - cx + ActualWidth / 2), (long)Math.Round(y - cy + ActualHeight / 2));
		}

		public PointLatLng FromLocalToLatLng(int x, int y)
		{
			double cx, cy;
			Projection.FromLatLngToPixel(_position.Lat, _position.Lng, Level, out cx, out cy);
			return Projection.FromPixelToLatLng(cx + x - ActualWidth / 2, cy + y - ActualHeight / 2, Level);
		}

		/// <summary>
		/// Centres the view on the rectangle at the largest zoom level at which it fits; false when the
		/// control has no size yet.
		/// </summary>
		public bool SetZoomToFitRect(RectLatLng rect)
		{
			if (ActualWidth <= 0 || ActualHeight <= 0)
				return false;
			var zoom = MinZoom;
			for (int z = MaxZoom; z >= MinZoom; z--)
			{
				var a = Projection.FromLatLngToPixel(rect.LocationTopLeft, z);
				var b = Projection.FromLatLngToPixel(rect.LocationRightBottom, z);
				if (Math.Abs(b.X - a.X) <= ActualWidth && Math.Abs(b.Y - a.Y) <= ActualHeight)
				{
					zoom = z;
					break;
				}
			}
			_position = rect.LocationMiddle;
			Zoom = zoom;
			ViewChanged();
			return true;
		}

		/// <summary>
		/// Places every marker's shape again at once.
		/// </summary>
		public void ForceUpdateOverlays()
		{
			_updateScheduled = false;
			_canvas.Children.Clear();
			foreach (var marker in Markers.OrderBy(m => m.ZIndex).ToList())
			{
				marker.RegenerateShape(this);
				var shape = marker.Shape;
				if (shape == null)
					continue;
				var local = FromLatLngToLocal(marker.Position);
				Canvas.SetLeft(shape, local.X + marker.Offset.X);
				Canvas.SetTop(shape, local.Y + marker.Offset.Y);
				Panel.SetZIndex(shape, marker.ZIndex);
				var parent = VisualTreeHelper.GetParent(shape) as Panel;
				if (parent != null)
					parent.Children.Remove(shape);
				_canvas.Children.Add(shape);
			}
		}

		internal void ScheduleUpdate()
		{
			if (_updateScheduled)
				return;
			_updateScheduled = true;
			Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
			{
				if (_updateScheduled)
					ForceUpdateOverlays();
			}));
		}

		void ViewChanged()
		{
			InvalidateVisual();
			ScheduleUpdate();
		}

		void Markers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
				foreach (GMapMarker m in e.OldItems)
					m.Map = null;
			if (e.Action == NotifyCollectionChangedAction.Reset)
				_canvas.Children.Clear();
			foreach (var m in Markers)
				m.Map = this;
			ScheduleUpdate();
		}

		protected override int VisualChildrenCount
		{
			get { return 1; }
		}

		protected override Visual GetVisualChild(int index)
		{
			return _canvas;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			_canvas.Measure(constraint);
			return new Size(0, 0);
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			_canvas.Arrange(new Rect(arrangeBounds));
			return arrangeBounds;
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			ViewChanged();
		}

		/// <summary>
		/// Draws the tiles that cover the view; tiles not yet loaded are fetched in the background and
		/// drawn when they arrive.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
			int level = Level;
			int size = Projection.TileSize;
			long count = 1L << level;
			double cx, cy;
			Projection.FromLatLngToPixel(_position.Lat, _position.Lng, level, out cx, out cy);
			double left = cx - ActualWidth / 2, top = cy - ActualHeight / 2;
			long tx0 = (long)Math.Floor(left / size), ty0 = Math.Max(0, (long)Math.Floor(top / size));
			long tx1 = (long)Math.Floor((left + ActualWidth) / size), ty1 = Math.Min(count - 1, (long)Math.Floor((top + ActualHeight) / size));
			foreach (var provider in _provider.Overlays)
			{
				for (long ty = ty0; ty <= ty1; ty++)
				{
					for (long tx = tx0; tx <= tx1; tx++)
					{
						// Longitude wraps around, so the tile left of tile 0 is the last one.
						var tile = new GPoint(((tx % count) + count) % count, ty);
						var image = GetTile(provider, tile, level);
						if (image != null)
							dc.DrawImage(image, new Rect(tx * size - left, ty * size - top, size, size));
					}
				}
			}
			if (ShowCenter)
			{
				var pen = new Pen(Brushes.Red, 1);
				dc.DrawLine(pen, new Point(ActualWidth / 2 - 5, ActualHeight / 2), new Point(ActualWidth / 2 + 5, ActualHeight / 2));
				dc.DrawLine(pen, new Point(ActualWidth / 2, ActualHeight / 2 - 5), new Point(ActualWidth / 2, ActualHeight / 2 + 5));
			}
		}

		ImageSource GetTile(GMapProvider provider, GPoint tile, int level)
		{
			var key = provider.Id + "/" + level + "/" + tile.X + "/" + tile.Y;
			ImageSource image;
			if (_tiles.TryGetValue(key, out image))
				return image;
			// Tiles are kept only in this dictionary, which is emptied whole once it passes 1000
			// entries. GMap.NET also caches tiles in memory and on disk, as GMaps.Instance.Mode
			// allows.
			if (_tiles.Count > 1000)
				_tiles.Clear();
			// A null entry marks the tile as requested (or failed), so it is asked for only once.
			_tiles[key] = null;
			Task.Run(() =>
			{
				PureImage data = null;
				try
				{
					data = provider.GetTileImage(tile, level);
				}
				catch (Exception)
				{
				}
				if (data == null || data.Data == null)
					return;
				Dispatcher.BeginInvoke(new Action(() =>
				{
					try
					{
						var bmp = new BitmapImage();
						bmp.BeginInit();
						bmp.CacheOption = BitmapCacheOption.OnLoad;
						bmp.StreamSource = new MemoryStream(data.Data);
						bmp.EndInit();
						bmp.Freeze();
						if (_tiles.ContainsKey(key))
						{
							_tiles[key] = bmp;
							InvalidateVisual();
						}
					}
					catch (Exception)
					{
					}
				}));
			});
			return null;
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.ChangedButton != DragButton)
				return;
			_dragStart = e.GetPosition(this);
			Projection.FromLatLngToPixel(_position.Lat, _position.Lng, Level, out _dragX, out _dragY);
			CaptureMouse();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_dragStart == null)
				return;
			var pt = e.GetPosition(this);
			Position = Projection.FromPixelToLatLng(_dragX - (pt.X - _dragStart.Value.X), _dragY - (pt.Y - _dragStart.Value.Y), Level);
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.ChangedButton != DragButton || _dragStart == null)
				return;
			_dragStart = null;
			ReleaseMouseCapture();
		}

		/// <summary>
		/// One wheel step zooms one level, keeping the point under the mouse where it is.
		/// </summary>
		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			var pt = e.GetPosition(this);
			var under = FromLocalToLatLng((int)pt.X, (int)pt.Y);
			Zoom = Math.Floor(_zoom) + (e.Delta > 0 ? 1 : -1);
			double x, y;
			Projection.FromLatLngToPixel(under.Lat, under.Lng, Level, out x, out y);
			Position = Projection.FromPixelToLatLng(x - pt.X + ActualWidth / 2, y - pt.Y + ActualHeight / 2, Level);
			e.Handled = true;
		}
	}
}
