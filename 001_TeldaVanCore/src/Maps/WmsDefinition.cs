using System;
using System.Xml;

namespace TeldaVan.Core.Maps
{
    /// <summary>
    /// Geographic bounding box of a layer. Each parse uses the invariant culture, so a missing
    /// element or a non-number makes the constructor throw.
    /// </summary>
    public class WmsBounds
    {
        public double MinLatitude;
        public double MaxLatitude;
        public double MinLongitude;
        public double MaxLongitude;

        public WmsBounds(XmlElement xml, XmlNamespaceManager nsmgr)
        {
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
        public WmsDefinition Definition;

        /// <summary>
        /// Name, Title and Abstract are null when absent, and Bounds stays null when there is no
        /// EX_GeographicBoundingBox.
        /// </summary>
        public WmsLayer(WmsDefinition definition, XmlElement xml, XmlNamespaceManager nsmgr)
        {
            Definition = definition;
            Name = xml.SelectSingleNode("wms:Name", nsmgr)?.InnerText;
            Title = xml.SelectSingleNode("wms:Title", nsmgr)?.InnerText;
            Abstract = xml.SelectSingleNode("wms:Abstract", nsmgr)?.InnerText;
            var bounds = xml.SelectSingleNode("wms:EX_GeographicBoundingBox", nsmgr) as XmlElement;
            if (bounds != null)
                this.Bounds = new WmsBounds(bounds, nsmgr);

        }
    }
}
