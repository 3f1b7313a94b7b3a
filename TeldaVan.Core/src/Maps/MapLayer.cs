/*
 * Base class for map layers: it holds the owning map, the visibility flag, the name and a style
 * model, and defines how a layer reaches XML and the map. Subclasses supply the layer type, their
 * columns and their raw GeoObjects, and GetStyledMapContents runs those through the style. The
 * Type attribute written by SaveToXml lets CreateFromXml construct the right subclass before
 * LoadFromXml fills it, which is also how Clone copies a layer into another map.
 */
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace TeldaVan.Core.Maps
{
    public abstract class MapLayer: ViewModelBase
    {
        protected MapViewModel _map;
        private string _name;

        public MapLayer(MapViewModel map)
        {
            _map = map;
            Style = new MapStyleModel(this);
        }
        [XmlElem]
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyChanged("Name");
            }
        }
        [XmlElem]
        public bool IsVisible
        {
            get { return _isVisible; }
            // Hiding or showing a layer rebuilds the map model, unlike renaming, which only
            // notifies.
            set
            {
                _isVisible = value;
                NotifyChanged("IsVisible");
                _map.ChangedMap();
            }
        }

        [XmlSubElem]
        public MapStyleModel Style { get; private set; }


        public bool IsGridLayer { get { return LayerType == LayerType.Grid; } }

        public bool IsNativeLayer { get { return LayerType == LayerType.Native; } }

        public List<string> AvailableColumnNames
        {
            get
            {
                return AvailableColumns.Select(x => x.Name).ToList();
            }
        }


        public virtual void SaveToXml(XmlElement xml)
        {
            xml.SetAttribute("Type", LayerType.ToString());
            XmlTool.SavePropertiesCore(this, xml);
        }

        /// <summary>
        /// Only constructs the subclass named by Type, without loading properties; an unknown Type
        /// returns null.
        /// </summary>
        public static MapLayer CreateFromXml(XmlElement xml, MapViewModel map)
        {
            switch (xml.GetAttribute("Type"))
            {
                case "Native":
                    return new NativeMapLayer(map);
                case "Grid":
                    return new GridMapLayer(map);

                default:
                    return null;
            }
        }

        public virtual void LoadFromXml(XmlElement xml)
        {
            XmlTool.LoadPropertiesCore(this, xml);
        }

        public StyledMapData GetStyledMapContents()
        {
            var styler = new GeoObjectStyler(GetMapContents(), Style);
            styler.Run();
            return styler.Result;
        }
        public abstract List<GeoObject> GetMapContents();

        public abstract LayerType LayerType { get; }
        public abstract List<ColumnInfo> AvailableColumns { get; }

        public MapLayer Clone(MapViewModel target)
        {
            var xml = XmlTool.CreateDocument("doc");
            SaveToXml(xml.DocumentElement);
            var res = MapLayer.CreateFromXml(xml.DocumentElement, target);
            res.LoadFromXml(xml.DocumentElement);
            return res;
        }

        private bool _isVisible = true;

        /// <summary>
        /// Called by subclass setters: drops the map's cached model and marks the document as
        /// modified.
        /// </summary>
        internal void ChangedThis()
        {
            _map.ChangedMap();
            _map.Modify();
        }

        protected virtual void ChangedDb()
        {
            Style.ChangedDb();
        }
    }
}
