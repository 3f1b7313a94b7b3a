/*
 * Project item that describes a WMS map layer by service address, layer name and projection.
 * DisplayName serves as both its shown text and its name component, and the item is stored with
 * the "wms" extension.
 */
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Maps
{
    public class WmsLayerProjectItem : ProjectItemBase
    {
        [XmlElem]
        public string ServiceUrl { get; set; }
        [XmlElem]
        public string LayerName { get; set; }
        [XmlElem]
        public string Projection { get; set; }
        [XmlElem]
        public int ProjectionEpsgCode { get; set; }
        [XmlElem]
        public string DisplayName { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }

        public WmsLayerProjectItem(DatabaseProject project)
            : base(project)
        {
        }

        public override string Extension
        {
            get { return "wms"; }
        }

        public override object[] GetNameComponents()
        {
            return new[] { DisplayName };
        }

    }

}
