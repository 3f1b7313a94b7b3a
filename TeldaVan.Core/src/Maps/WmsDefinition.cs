/*
 * Reads a WMS 1.3.0 GetCapabilities document into a list of named layers. DownloadTask builds the
 * request URL with AppendQuery, fetches the text and passes the parsed XmlDocument to the
 * WmsDefinition constructor. That constructor creates a WmsLayer for each named Layer element, and
 * each layer builds its WmsBounds from an optional geographic bounding box. Every lookup goes
 * through one namespace manager that binds the prefix wms to the WMS namespace.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;

namespace TeldaVan.Core.Maps
{
    public class WmsBounds
    {
        public double MinLatitude;
        public double MaxLatitude;
        public double MinLongitude;
        public double MaxLongitude;

        public WmsBounds(XmlElement xml, XmlNamespaceManager nsmgr)
        {
            // The invariant culture makes "12.5" parse the same under any locale; a missing child
            // passes null, which Double.Parse rejects with an exception.
            MinLatitude = Double.Parse(xml.SelectSingleNode("wms:southBoundLatitude", nsmgr)?.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            MaxLatitude = Double.Parse(xml.SelectSingleNode("wms:northBoundLatitude", nsmgr)?.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            MinLongitude = Double.Parse(xml.SelectSingleNode("wms:westBoundLongitude", nsmgr)?.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            MaxLongitude = Double.Parse(xml.SelectSingleNode("wms:eastBoundLongitude", nsmgr)?.InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class WmsLayer
    {
        public string Name;
        public string Title;
        public string Abstract;

        public WmsBounds Bounds;
        /// <summary>
        /// Back-reference to the capabilities the layer was read from.
        /// </summary>
        public WmsDefinition Definition;

        public WmsLayer(WmsDefinition definition, XmlElement xml, XmlNamespaceManager nsmgr)
        {
            Definition = definition;
            // A missing child element leaves the matching field null.
            Name = xml.SelectSingleNode("wms:Name", nsmgr)?.InnerText;
            Title = xml.SelectSingleNode("wms:Title", nsmgr)?.InnerText;
            Abstract = xml.SelectSingleNode("wms:Abstract", nsmgr)?.InnerText;
            var bounds = xml.SelectSingleNode("wms:EX_GeographicBoundingBox", nsmgr) as XmlElement;
            // Bounds stays null when the layer has no geographic bounding box.
            if (bounds != null)
                this.Bounds = new WmsBounds(bounds, nsmgr);

        }
    }

    /// <summary>
    /// Capabilities of a WMS 1.3.0 service: the named layers it serves, with their bounds.
    /// </summary>
    public class WmsDefinition
    {
        public const string WmsNamespace = "http://www.opengis.net/wms";

        public List<WmsLayer> Layers = new List<WmsLayer>();

        /// <summary>
        /// Reads every Layer element that has a Name; layers without one only group others.
        /// </summary>
        public WmsDefinition(XmlDocument capabilities)
        {
            var nsmgr = new XmlNamespaceManager(capabilities.NameTable);
            // The capabilities document uses the WMS namespace as its default namespace, and XPath
            // has no default namespace, so element names must carry a bound prefix to match.
            nsmgr.AddNamespace("wms", WmsNamespace);
            // The // axis also finds layers nested inside group layers, at any depth, in document
            // order.
            foreach (XmlElement xml in capabilities.SelectNodes("//wms:Layer[wms:Name]", nsmgr))
            {
                Layers.Add(new WmsLayer(this, xml, nsmgr));
            }
        }

        /// <summary>
        /// The service URL with the given request parameters appended, e.g. "http://host/wms?map=a" and
        /// "REQUEST=GetMap" give "http://host/wms?map=a&amp;REQUEST=GetMap".
        /// </summary>
        public static string AppendQuery(string serviceUrl, string query)
        {
            if (!serviceUrl.Contains("?"))
                return serviceUrl + "?" + query;
            // A URL that already ends in ? or & takes the query as is, which avoids an empty
            // parameter.
            return serviceUrl.EndsWith("?") || serviceUrl.EndsWith("&") ? serviceUrl + query : serviceUrl + "&" + query;
        }

        /// <summary>
        /// Downloads and parses the GetCapabilities document; network and XML errors are thrown.
        /// </summary>
        public static async Task<WmsDefinition> DownloadTask(string serviceUrl)
        {
            // The client is disposed after its single request.
            using (var http = new HttpClient())
            {
                var text = await http.GetStringAsync(AppendQuery(serviceUrl, "SERVICE=WMS&VERSION=1.3.0&REQUEST=GetCapabilities"));
                // A null resolver stops the parser from fetching external DTDs or entities that
                // the document references.
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(text);
                return new WmsDefinition(doc);
            }
        }
    }
}
