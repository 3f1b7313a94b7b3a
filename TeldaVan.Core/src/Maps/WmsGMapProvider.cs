using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GMap.NET;
using GMap.NET.MapProviders;

namespace TeldaVan.Core.Maps
{
    /// <summary>
    /// Map tiles drawn by a WMS layer of the project: each tile is one GetMap request for the
    /// tile's bounds. Named after the project item, so the name stored with a map finds it again.
    /// </summary>
    public class WmsGMapProvider : GMapProvider
    {
        readonly Guid _id;
        GMapProvider[] _overlays;

        public WmsLayerProjectItem ProjectItem { get; private set; }

        public WmsGMapProvider(WmsLayerProjectItem projectItem)
        {
            ProjectItem = projectItem;
            using (var md5 = MD5.Create())
            {
                _id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("wms:" + Name)));
            }
        }

        public override Guid Id
        {
            get { return _id; }
        }

        public override string Name
        {
            get { return ProjectItem.Name; }
        }

        public override GMapProvider[] Overlays
        {
            get { return _overlays ?? (_overlays = new GMapProvider[] { this }); }
        }

        /// <summary>
        /// EPSG:4326 is asked in degrees (latitude first, as WMS 1.3.0 orders that system); any
        /// other code is taken as Web Mercator and asked in metres.
        /// </summary>
        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            var proj = Projection;
            var topLeft = proj.FromPixelToLatLng(proj.FromTileXYToPixel(pos), zoom);
            var bottomRight = proj.FromPixelToLatLng(proj.FromTileXYToPixel(new GPoint(pos.X + 1, pos.Y + 1)), zoom);
            int epsg = ProjectItem.ProjectionEpsgCode == 0 ? 4326 : ProjectItem.ProjectionEpsgCode;
            string bbox;
            if (epsg == 4326)
            {
                bbox = String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", bottomRight.Lat, topLeft.Lng, topLeft.Lat, bottomRight.Lng);
            }
            else
            {
                bbox = String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", MercatorX(topLeft.Lng), MercatorY(bottomRight.Lat), MercatorX(bottomRight.Lng), MercatorY(topLeft.Lat));
            }
            string query = String.Format(CultureInfo.InvariantCulture, "SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS={0}&STYLES=&CRS=EPSG:{1}&BBOX={2}&WIDTH={3}&HEIGHT={3}&FORMAT=image/png&TRANSPARENT=TRUE",
                Uri.EscapeDataString(ProjectItem.LayerName ?? ""), epsg, bbox, proj.TileSize);
            return GetTileImageUsingHttp(WmsDefinition.AppendQuery(ProjectItem.ServiceUrl, query));
        }

        const double EarthRadius = 6378137;

        static double MercatorX(double lng)
        {
            return EarthRadius * lng * Math.PI / 180;
        }

        static double MercatorY(double lat)
        {
            return EarthRadius * Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360));
        }
    }
}
