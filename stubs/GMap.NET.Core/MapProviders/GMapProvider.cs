// Stand-in for GMap.NET's GMapProvider and PureImage: a source of map tiles, each fetched as encoded image bytes.
using System;
using System.Net.Http;
using GMap.NET.Projections;

namespace GMap.NET
{
	public class PureImage
	{
		public PureImage(byte[] data)
		{
			Data = data;
		}

		/// <summary>
		/// The tile as an encoded image (PNG, JPEG, ...).
		/// </summary>
		public byte[] Data { get; private set; }
	}
}

namespace GMap.NET.MapProviders
{
	public abstract class GMapProvider
	{
		static readonly HttpClient _http = CreateClient();

		public abstract Guid Id { get; }

		/// <summary>
		/// The name the program stores to pick the provider again.
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// The providers whose tiles are drawn for this one, bottom first; usually just this provider.
		/// </summary>
		public abstract GMapProvider[] Overlays { get; }

		public virtual MercatorProjection Projection
		{
			get { return MercatorProjection.Instance; }
		}

		/// <summary>
		/// The tile at the given tile X/Y and zoom level, or null when there is none.
		/// </summary>
		public abstract PureImage GetTileImage(GPoint pos, int zoom);

		protected PureImage GetTileImageUsingHttp(string url)
		{
			using (var response = _http.GetAsync(url).GetAwaiter().GetResult())
			{
				if (!response.IsSuccessStatusCode)
					return null;
				return new PureImage(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
			}
		}

		static HttpClient CreateClient()
		{
			var client = new HttpClient();
			client.Timeout = TimeSpan.FromSeconds(30);
			client.DefaultRequestHeaders.UserAgent.ParseAdd("TeldaVan/1.0");
			return client;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
