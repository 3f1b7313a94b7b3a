// Stand-in for GMap.NET's MercatorProjection: the Web-Mercator arithmetic between latitude/longitude, map pixels and 256-pixel tiles.
using System;

namespace GMap.NET.Projections
{
	public class MercatorProjection
	{
		public static readonly MercatorProjection Instance = new MercatorProjection();

		public const double MinLatitude = -85.05112878;
		public const double MaxLatitude = 85.05112878;

		public int TileSize
		{
			get { return 256; }
		}

		/// <summary>
		/// Width and height of the whole map in pixels at the given zoom level.
		/// </summary>
		public long GetMapSize(int zoom)
		{
			return (long)TileSize << zoom;
		}

		public void FromLatLngToPixel(double lat, double lng, int zoom, out double x, out double y)
		{
			lat = Math.Min(Math.Max(lat, MinLatitude), MaxLatitude);
			double size = GetMapSize(zoom);
			double sinLat = Math.Sin(lat * Math.PI / 180);
			x = (lng + 180) / 360 * size;
			y = (0.5 - Math.Log((1 + sinLat) / (1 - sinLat)) / (4 * Math.PI)) * size;
		}

		public GPoint FromLatLngToPixel(PointLatLng p, int zoom)
		{
			double x, y;
			FromLatLngToPixel(p.Lat, p.Lng, zoom, out x, out y);
			return new GPoint((long)Math.Round(x), (long)Math.Round(y));
		}

		public PointLatLng FromPixelToLatLng(double x, double y, int zoom)
		{
			double size = GetMapSize(zoom);
			double lng = x / size * 360 - 180;
			double lat = 90 - 360 * Math.Atan(Math.Exp(-(0.5 - y / size) * 2 * Math.PI)) / Math.PI;
			return new PointLatLng(lat, lng);
		}

		public PointLatLng FromPixelToLatLng(GPoint p, int zoom)
		{
			return FromPixelToLatLng(p.X, p.Y, zoom);
		}

		/// <summary>
		/// The pixel of a tile's top-left corner.
		/// </summary>
		public GPoint FromTileXYToPixel(GPoint tile)
		{
			return new GPoint(tile.X * TileSize, tile.Y * TileSize);
		}
	}
}
