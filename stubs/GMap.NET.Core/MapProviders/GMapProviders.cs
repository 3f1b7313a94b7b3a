// Stand-in for GMap.NET's GMapProviders and its built-in providers: OpenStreetMap, Google map and satellite, Bing roads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GMap.NET.MapProviders
{
	public static class GMapProviders
	{
		public static readonly OpenStreetMapProvider OpenStreetMap = new OpenStreetMapProvider();
		/// <summary>
		/// Both Google entries are one class, told apart only by the layer letter in the URL.
		/// GMap.NET has a separate GoogleSatelliteMapProvider class for satellite tiles.
		/// </summary>
		public static readonly GoogleMapProvider GoogleMap = new GoogleMapProvider("GoogleMap", "m", new Guid("6f0f4c2e-8a2b-4d43-9a55-2b1f1d7e3a01"));
		public static readonly GoogleMapProvider GoogleSatelliteMap = new GoogleMapProvider("GoogleSatelliteMap", "s", new Guid("6f0f4c2e-8a2b-4d43-9a55-2b1f1d7e3a02"));
		public static readonly BingMapProvider BingMap = new BingMapProvider();

		/// <summary>
		/// Holds just these four providers, while GMap.NET's GMapProviders.List holds every
		/// built-in provider.
		/// </summary>
		public static readonly List<GMapProvider> List = new List<GMapProvider> { OpenStreetMap, GoogleMap, GoogleSatelliteMap, BingMap };
	}

	/// <summary>
	/// A provider whose tiles come from one URL per tile.
	/// </summary>
	public abstract class UrlTileMapProvider : GMapProvider
	{
		GMapProvider[] _overlays;

		public override GMapProvider[] Overlays
		{
			get { return _overlays ?? (_overlays = new GMapProvider[] { this }); }
		}

		protected abstract string MakeTileImageUrl(GPoint pos, int zoom);

		public override PureImage GetTileImage(GPoint pos, int zoom)
		{
			return GetTileImageUsingHttp(MakeTileImageUrl(pos, zoom));
		}

		/// <summary>
		/// Spreads requests over numbered servers, e.g. tile (3, 5) goes to server (3 + 2 * 5) % 4 = 1.
		/// </summary>
		protected static int ServerNum(GPoint pos, int max)
		{
			return (int)((pos.X + 2 * pos.Y) % max);
		}
	}

	public class OpenStreetMapProvider : UrlTileMapProvider
	{
		static readonly Guid _id = new Guid("6f0f4c2e-8a2b-4d43-9a55-2b1f1d7e3a00");

		public override Guid Id { get { return _id; } }

		public override string Name { get { return "OpenStreetMap"; } }

		protected override string MakeTileImageUrl(GPoint pos, int zoom)
		{
			return String.Format(CultureInfo.InvariantCulture, "https://tile.openstreetmap.org/{0}/{1}/{2}.png", zoom, pos.X, pos.Y);
		}
	}

	public class GoogleMapProvider : UrlTileMapProvider
	{
		readonly string _name;
		readonly string _layer;
		readonly Guid _id;

		public GoogleMapProvider(string name, string layer, Guid id)
		{
			_name = name;
			_layer = layer;
			_id = id;
		}

		public override Guid Id { get { return _id; } }

		public override string Name { get { return _name; } }

		protected override string MakeTileImageUrl(GPoint pos, int zoom)
		{
			return String.Format(CultureInfo.InvariantCulture, "https://mt{0}.google.com/vt/lyrs={1}&hl=en&x={2}&y={3}&z={4}", ServerNum(pos, 4), _layer, pos.X, pos.Y, zoom);
		}
	}

	public class BingMapProvider : UrlTileMapProvider
	{
		static readonly Guid _id = new Guid("6f0f4c2e-8a2b-4d43-9a55-2b1f1d7e3a03");

		public override Guid Id { get { return _id; } }

		public override string Name { get { return "BingMap"; } }

		protected override string MakeTileImageUrl(GPoint pos, int zoom)
		{
			return String.Format(CultureInfo.InvariantCulture, "https://ecn.t{0}.tiles.virtualearth.net/tiles/r{1}.png?g=1&mkt=en-US", ServerNum(pos, 4), TileXYToQuadKey(pos.X, pos.Y, zoom));
		}

		/// <summary>
		/// One digit per level from the top, 0-3 by the tile's column and row bits: tile (3, 5) at zoom 3 gives "213".
		/// </summary>
		public static string TileXYToQuadKey(long x, long y, int zoom)
		{
			var sb = new StringBuilder();
			for (int i = zoom; i > 0; i--)
			{
				long mask = 1L << (i - 1);
				int digit = ((x & mask) != 0 ? 1 : 0) + ((y & mask) != 0 ? 2 : 0);
				sb.Append((char)('0' + digit));
			}
			return sb.ToString();
		}
	}
}
