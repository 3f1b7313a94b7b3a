/*
 * Edits a map document made of a list of layers and the provider used for background tiles. The
 * document is stored as XML text: GetEditorText writes every layer and the provider, and
 * SetEditorText rebuilds the layers through MapLayer.CreateFromXml. The displayed MapModel is
 * built lazily from the visible layers' styled contents and discarded by ChangedMap, which layer
 * changes call, so the next read rebuilds it. Layers come from tabular sources, from raw geo
 * objects, from an asynchronous loader, or as clones when merged into another map.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Utility;
using System.IO;
using TeldaVan.Core.Utility.Injecting;
using GMap.NET.MapProviders;

namespace TeldaVan.Core.Maps
{
    public class MapViewModel : TextFileViewModel
    {
        public ObservableCollection<MapLayer> Layers { get; private set; }
        private MapLayer _currentLayer;
        private MapModel _mapModel;

        public ICommand RemoveLayerCommand { get; private set; }
        public ICommand AddToOtherMapCommand { get; private set; }
        public ICommand RenameLayerCommand { get; private set; }

        private string _mapProvider;

        public string MapProvider
        {
            get { return _mapProvider; }
            set { _mapProvider = value; NotifyChanged("MapProvider");
                Modify();
            }
        }

        public ICommand ShowLayersMenuCommand { get; private set; }
        public ICommand HideLayersMenuCommand { get; private set; }

        bool _layersMenuVisible = true;

        public MapViewModel()
        {
            Layers = new ObservableCollection<MapLayer>();
            RemoveLayerCommand = new RelayCommand(p => RemoveLayer(), p => CurrentLayer != null);
            AddToOtherMapCommand = new RelayCommand(p => AddToOtherMap());
            RenameLayerCommand = new RelayCommand(p => RenameLayer(), p => CurrentLayer != null);
            // The provider comes from the project's key-value cache and falls back to
            // OpenStreetMap when none is stored.
            _mapProvider = DatabaseProject.Instance.KeyValueCache.MapProvider;
            if (string.IsNullOrEmpty(_mapProvider))
                _mapProvider = GMapProviders.OpenStreetMap.Name;
            ShowLayersMenuCommand = new RelayCommand(x => LayersMenuVisible = true);
            HideLayersMenuCommand = new RelayCommand(x => LayersMenuVisible = false);
        }

        /// <summary>
        /// Drives the map's grid placement: visible gives column 1 with span 1, and hidden gives
        /// column 0 with span 2, so the map fills the freed space.
        /// </summary>
        public bool LayersMenuVisible
        {
            get { return _layersMenuVisible; }
            set
            {
                _layersMenuVisible = value;
                NotifyChanged("LayersMenuVisible");
                NotifyChanged("MapGridColumn");
                NotifyChanged("MapGridColumnSpan");
            }
        }

        public int MapGridColumn
        {
            get { return LayersMenuVisible ? 1 : 0; }
        }

        public int MapGridColumnSpan
        {
            get { return LayersMenuVisible ? 1 : 2; }
        }

        /// <summary>
        /// Runs loadFunc on the thread pool and wraps the objects of the returned model in a new
        /// native layer. Failures are logged and shown, and the wait message is cleared on both
        /// paths. Being async void, it cannot be awaited by callers.
        /// </summary>
        public async void LoadAsync(Func<MapModel> loadFunc)
        {
            SetWaitMessage("Loading map data...");
            try
            {
                var model = await Task.Run(loadFunc);
                var layer = new NativeMapLayer(this) {Name = "Imported layer"};
                layer.Objects.AddRange(model.Objects);
                Layers.Add(layer);
                ChangedMap();
            }
            catch (Exception ex)
            {
                _log.Error("DBSH-00179 Error loading map data", ex);
                Dialog.ShowError(ex, true);
            }
            ClearWaitMessage();
        }

        private void RenameLayer()
        {
            // Only a non-null answer renames the layer and marks the document modified.
            var res = Dialog.InputBox("Please type new layer name", CurrentLayer.Name);
            if (res != null)
            {
                CurrentLayer.Name = res;
                Modify();
            }
        }

        private void AddToOtherMap()
        {
            // MergeModel supplies the target map; each source layer is copied through an XML round
            // trip bound to that target, so the two maps share no layer objects.
            MainWindowModel.Instance.MergeModel<MapProjectItem, MapViewModel>(this, (dst, src) =>
            {
                foreach (var item in src.Layers)
                {
                    dst.Layers.Add(item.Clone(dst));
                }
                dst.ChangedMap();
            });
        }

        private void RemoveLayer()
        {
            if (!Dialog.Confirm("Really remove layer " + CurrentLayer.Name + "?"))
                return;
            Layers.Remove(CurrentLayer);
            // The first remaining layer becomes current, or null when none remain, which disables
            // the rename and remove commands.
            CurrentLayer = Layers.FirstOrDefault();
            Modify();
            ChangedMap();
        }

        public override string Extension
        {
            get { return "map"; }
        }

        public override string GeneratedPrefix
        {
            get { return "Map"; }
        }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<MapProjectItem>();
        }

        protected override string DialogFilter
        {
            get { return "Maps (*.map)|*.map"; }
        }

        protected override ContentBasedProjectItem CreateProjectItem()
        {
            return new MapProjectItem(DatabaseProject.Instance);
        }

        public override string GetEditorText()
        {
            // The root element is named Query, each layer becomes a Layer child, and the provider
            // element follows the layers.
            var xml = XmlTool.CreateDocument("Query");
            SaveToXml(xml.DocumentElement);
            using (var sw = new StringWriter())
            {
                xml.Save(sw);
                return sw.ToString();
            }
        }

        private void SaveToXml(XmlElement xml)
        {
            foreach (var layer in Layers)
            {
                layer.SaveToXml(xml.AddChild("Layer"));
            }
            xml.AddChild("MapProvider").InnerText = MapProvider;
        }

        public override void SetEditorText(string value)
        {
            var xml = new XmlDocument();
            xml.LoadXml(value);
            LoadFromXml(xml.DocumentElement);
        }

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public MapLayer CurrentLayer
        {
            get { return _currentLayer; }
            set
            {
                _currentLayer = value;
                NotifyChanged("CurrentLayer");
            }
        }

        /// <summary>
        /// Existing layers are replaced, not merged. Setting MapProvider calls Modify, so Unmodify
        /// must come after it for a freshly loaded document to read as unchanged.
        /// </summary>
        private void LoadFromXml(XmlElement xml)
        {
            Layers.Clear();
            foreach (XmlElement items in xml.SelectNodes("Layer"))
            {
                var layer = MapLayer.CreateFromXml(items, this);
                layer.LoadFromXml(items);
                Layers.Add(layer);
            }
            MapProvider = xml.FindElement("MapProvider").InnerText;
            Unmodify();
            CurrentLayer = Layers.FirstOrDefault();
        }

        public override string Image
        {
            get
            {
                return "/Images/map_small.png";
            }
        }

        public void AddGridLayer(ITabularDataSource data)
        {
            // RefreshData is not awaited, so the layer is added and named at once while its rows
            // load; when loading finishes, the layer's own ChangedThis redraws the map.
            var layer = new GridMapLayer(this) {Source = data};
            layer.RefreshData();
            AddLayer(layer);
        }

        public void AddNativeLayer(IEnumerable<GeoObject> source)
        {
            var layer = new NativeMapLayer(this);
            layer.Objects.AddRange(source);
            AddLayer(layer);
        }

        private void AddLayer(MapLayer layer)
        {
            // Names count from the current layer total; for example, a map with two layers names
            // the new one Layer 3.
            layer.Name = "Layer " + (Layers.Count + 1);
            Layers.Add(layer);
            CurrentLayer = layer;
            Modify();
            ChangedMap();
        }

        /// <summary>
        /// Only drops the cached model and notifies; the rebuild happens on the next MapModel read.
        /// </summary>
        public void ChangedMap()
        {
            _mapModel = null;
            NotifyChanged("MapModel");
        }

        public MapModel MapModel
        {
            get
            {
                if (_mapModel == null)
                {
                    var objs = GetVisibleObjects();
                    _mapModel = new MapModel(objs.Objects, objs.Texts);
                }
                return _mapModel;
            }
        }

        /// <summary>
        /// Concatenates the styled output of the visible layers in list order; hidden layers
        /// contribute nothing.
        /// </summary>
        private StyledMapData GetVisibleObjects()
        {
            var res = new StyledMapData();
            foreach (var layer in Layers.Where(x => x.IsVisible))
            {
                res.Add(layer.GetStyledMapContents());
            }
            return res;
        }

        public override DocumentConnectionMode ConnectionMode
        {
            get { return DocumentConnectionMode.NoConnection; }
        }

    }
}
