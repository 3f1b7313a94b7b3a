/*
 * Backs the dialog that chooses where data goes on a map: a new map, a new layer in an existing
 * map, or a replaced existing layer. The constructor lists open map documents and unopened map
 * project items as targets, and layers of the requested LayerType from open documents only,
 * preselecting a given layer. PerformAction then acts on Mode: tabular data becomes a grid layer
 * and geo objects a native layer. It returns the created or refilled layer, or null when the mode
 * or the selected layer does not fit.
 */
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Utility;
using TeldaVan.Core.MainWindow;
using DbShell.Common;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Maps
{
    public class ShowInMapDialogModel : ViewModelBase
    {
        public List<ShowInMapTargetMapItem> ExistingMaps { get; private set; }
        public List<ShowInMapTargetLayerItem> ExistingLayers { get; private set; }

        ShowInMapMode _mode;
        public ShowInMapMode Mode { get { return _mode; } set { _mode = value; NotifyChanged("Mode"); } }

        public ShowInMapTargetMapItem SelectedMap { get; set; }
        public ShowInMapTargetLayerItem SelectedLayer { get; set; }

        public LayerType LayerType{get;private set;}

        public bool AnyMaps { get { return ExistingMaps.Any(); } }
        /// <summary>
        /// Filters by LayerType again; an entry with a null Layer counts as no match.
        /// </summary>
        public bool AnyLayers { get { return ExistingLayers.Any(x => x.Layer?.LayerType == LayerType); } }

        public ShowInMapDialogModel(MapLayer preselectedLayer, LayerType layerType)
        {
            // Starts in NewMap and switches to ReplaceLayer only if the preselected layer turns up
            // in the loop below.
            Mode = ShowInMapMode.NewMap;
            this.LayerType = layerType;

            var docs = MainWindowModel.Instance.AllDocuments.OfType<MapViewModel>().ToList();
            // Project items already open in some document are left out, so each map is listed
            // once, through its open document.
            var projItems = DatabaseProject.Instance.GetItems<MapProjectItem>().Where(x => docs.All(y => y.ProjectItem != x)).ToList();

            ExistingMaps = new List<ShowInMapTargetMapItem>();
            ExistingLayers = new List<ShowInMapTargetLayerItem>();

            foreach (var doc in docs)
                ExistingMaps.Add(new ShowInMapTargetMapItem { Document = doc });

            foreach (var doc in projItems)
                ExistingMaps.Add(new ShowInMapTargetMapItem { ProjectItem = doc });

            foreach (var doc in docs)
            {
                foreach (var layer in doc.Layers)
                {
                    if (LayerType == layer.LayerType)
                    {
                        var layerItem = new ShowInMapTargetLayerItem { Document = doc, Layer = layer };
                        ExistingLayers.Add(layerItem);
                        // Matched by reference against the layers of open documents.
                        if (preselectedLayer == layer)
                        {
                            SelectedLayer = layerItem;
                            Mode = ShowInMapMode.ReplaceLayer;
                        }
                    }
                }
            }

            // Open documents are added first, so an open map is preferred; both selections stay
            // null when their lists are empty.
            SelectedMap = ExistingMaps.FirstOrDefault();
            if (SelectedLayer == null)
                SelectedLayer = ExistingLayers.FirstOrDefault();
        }

        public MapLayer PerformAction(ITabularDataSource data)
        {
            switch (Mode)
            {
                case ShowInMapMode.NewMap:
                    var mapDoc = new MapViewModel();
                    mapDoc.AddGridLayer(data);
                    MainWindowModel.Instance.NewMapWindow(mapDoc);
                    // Returns Layers[0], relying on the just-added layer being first in the fresh
                    // map.
                    return mapDoc.Layers[0];

                case ShowInMapMode.NewLayer:
                    return PeformNewLayer(data);

                case ShowInMapMode.ReplaceLayer:
                    return PeformReplaceLayer(data);
            }
            // Any Mode value not handled above returns null and changes nothing.
            return null;
        }

        public MapLayer PerformAction(List<GeoObject> objects)
        {
            switch (Mode)
            {
                case ShowInMapMode.NewMap:
                    var mapDoc = new MapViewModel();
                    mapDoc.AddNativeLayer(objects);
                    MainWindowModel.Instance.NewMapWindow(mapDoc);
                    return mapDoc.Layers[0];

                case ShowInMapMode.NewLayer:
                    return PeformNewLayer(objects);

                case ShowInMapMode.ReplaceLayer:
                    return PeformReplaceLayer(objects);
            }
            return null;
        }

        #region Specific layer types

        private MapLayer PeformReplaceLayer(ITabularDataSource data)
        {
            // Returns null without changes if the selected layer is not a grid layer.
            var gridLyr = SelectedLayer.Layer as GridMapLayer;
            if (gridLyr == null)
                return null;
            // Source is set before RefreshData so the refresh reads the new data.
            gridLyr.Source = data;
            gridLyr.RefreshData();
            MainWindowModel.Instance.ActiveDocument = SelectedLayer.Document;
            return gridLyr;
        }

        private MapLayer PeformNewLayer(ITabularDataSource data)
        {
            // A null Document means the target is a project item that is not open; it is opened
            // with a fresh view model before the layer is added.
            var map = SelectedMap.Document;
            if (map == null)
            {
                map = new MapViewModel();
                MainWindowModel.Instance.OpenContentProjectItem(SelectedMap.ProjectItem, map);
            }
            else
                MainWindowModel.Instance.ActiveDocument = map;

            map.AddGridLayer(data);
            map.ChangedMap();
            // Last() relies on AddGridLayer appending the new layer.
            return map.Layers.Last();
        }

        private MapLayer PeformReplaceLayer(List<GeoObject> objects)
        {
            var nativeLyr = SelectedLayer.Layer as NativeMapLayer;
            if (nativeLyr == null)
                return null;
            // Refills the same list in place, so the layer object and anything holding it stay
            // valid; ChangedThis then signals the change.
            nativeLyr.Objects.Clear();
            nativeLyr.Objects.AddRange(objects);
            nativeLyr.ChangedThis();
            MainWindowModel.Instance.ActiveDocument = SelectedLayer.Document;
            return nativeLyr;
        }

        private MapLayer PeformNewLayer(List<GeoObject> objects)
        {
            var map = SelectedMap.Document;
            if (map == null)
            {
                map = new MapViewModel();
                MainWindowModel.Instance.OpenContentProjectItem(SelectedMap.ProjectItem, map);
            }
            else
                MainWindowModel.Instance.ActiveDocument = map;

            map.AddNativeLayer(objects);
            map.ChangedMap();
            return map.Layers.Last();
        }
        #endregion
    }

    /// <summary>
    /// The constructor sets exactly one of Document or ProjectItem; ToString shows the open
    /// document's header, or else the project item's name.
    /// </summary>
    public class ShowInMapTargetMapItem
    {
        public MapViewModel Document;
        public MapProjectItem ProjectItem;

        public override string ToString()
        {
            if (Document != null)
                return Document.HeaderText;
            else
                return ProjectItem.Name;
        }
    }
    public class ShowInMapTargetLayerItem
    {
        public MapViewModel Document;
        public MapLayer Layer;

        public override string ToString()
        {
            // Display text has the form "map header / layer name".
            return Document.HeaderText + " / " + Layer.Name;
        }
    }
}
