// Stand-in for GMap.NET's PointLatLng, RectLatLng, GPoint and MapZoomChanged: geographic and pixel coordinates.
using System;

namespace GMap.NET
{
	public delegate void MapZoomChanged();

	public struct PointLatLng : IEquatable<PointLatLng>
	{
		public PointLatLng(double lat, double lng)
		{
			Lat = lat;
			Lng = lng;
		}

		public double Lat { get; set; }

		public double Lng { get; set; }

		public bool Equals(PointLatLng other)
		{
			return Lat == other.Lat && Lng == other.Lng;
		}

		public override bool Equals(object obj)
		{
			return obj is PointLatLng && Equals((PointLatLng)obj);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Lat, Lng);
		}

		public static bool operator ==(PointLatLng a, PointLatLng b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(PointLatLng a, PointLatLng b)
		{
			return !a.Equals(b);
		}
	}

	/// <summary>
	/// A rectangle given by its top-left corner (the largest latitude, the smallest longitude) and its size in degrees.
	/// </summary>
	public struct RectLatLng
	{
		public RectLatLng(double lat, double lng, double widthLng, double heightLat)
		{
			Lat = lat;
			Lng = lng;
			WidthLng = widthLng;
			HeightLat = heightLat;
		}

		public double Lat { get; set; }

		public double Lng { get; set; }

		public double WidthLng { get; set; }

		public double HeightLat { get; set; }

		public PointLatLng LocationTopLeft
		{
			get { return new PointLatLng(Lat, Lng); }
		}

		public PointLatLng LocationRightBottom
		{
			get { return new PointLatLng(Lat - HeightLat, Lng + WidthLng); }
		}

		public PointLatLng LocationMiddle
		{
			get { return new PointLatLng(Lat - HeightLat / 2, Lng + WidthLng / 2); }
		}
	}

	/// <summary>
	/// A point in pixels (on the screen, or on the whole map at one zoom level), or a tile's X and Y.
	/// </summary>
	public struct GPoint
	{
		public GPoint(long x, long y)
		{
			X = x;
			Y = y;
		}

		public long X { get; set; }

		public long Y { get; set; }
	}
}
