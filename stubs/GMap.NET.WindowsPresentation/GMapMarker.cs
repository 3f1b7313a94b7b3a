// Stand-in for GMap.NET's WPF GMapMarker: an element shown on the map at a geographic position.
using System.Windows;

namespace GMap.NET.WindowsPresentation
{
	public class GMapMarker
	{
		PointLatLng _position;
		UIElement _shape;

		public GMapMarker(PointLatLng pos)
		{
			_position = pos;
		}

		/// <summary>
		/// Where the marker is; its shape's top-left corner is put there, moved by Offset.
		/// </summary>
		public PointLatLng Position
		{
			get { return _position; }
			set { _position = value; if (Map != null) Map.ScheduleUpdate(); }
		}

		/// <summary>
		/// The element drawn for the marker.
		/// </summary>
		public UIElement Shape
		{
			get { return _shape; }
			set { _shape = value; if (Map != null) Map.ScheduleUpdate(); }
		}

		/// <summary>
		/// Pixels from the position to the shape's top-left corner, e.g. (-8, -8) centres a 16x16 shape.
		/// </summary>
		public Point Offset { get; set; }

		/// <summary>
		/// Markers with a higher value are drawn above the others.
		/// </summary>
		public int ZIndex { get; set; }

		/// <summary>
		/// The control showing the marker, set while the marker is in its Markers.
		/// </summary>
		public GMapControl Map { get; internal set; }

		/// <summary>
		/// Called by the map whenever its view (position, zoom, size) changes, before the shape is placed,
		/// so a marker whose shape depends on screen pixels (a line, a polygon) can rebuild it.
		/// </summary>
		public virtual void RegenerateShape(GMapControl map)
		{
		}
	}
}
