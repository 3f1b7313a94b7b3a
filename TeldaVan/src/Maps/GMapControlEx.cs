/*
 * Draws a map model's geographic objects and texts on a GMap.NET map and adds hover popups, pinned
 * popups, highlighting, auto-centering, provider selection and HTML export. Setting Model runs
 * ReloadModel, which clears every tracking list, fills the duplicate point and line registers,
 * wraps each object in a marker and rebuilds the text layer. Zoom changes and ReloadTextMarkers
 * messages rebuild only the text markers. Mouse moves hit-test objects in screen pixels, then swap
 * object wrappers between the highlighted and unhighlighted maps. Popup and highlight changes only
 * raise a flag, so the overlays are redrawn once at the end of each move.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using TeldaVan.Core;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Maps;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using GalaSoft.MvvmLight.Messaging;
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.WindowsPresentation;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace TeldaVan.Maps
{
    /// <summary>
    /// Extends <c>GMapControl</c> with requred functionality.
    /// </summary>
    public class GMapControlEx
        : GMapControl, IMapControl
    {
        #region properties

        /// <summary>
        /// Changing Model through this property runs OnModelChanged, which rebuilds every marker
        /// from the new model via ReloadModel.
        /// </summary>
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register("Model", typeof(MapModel), typeof(GMapControlEx), new PropertyMetadata(null, OnModelChanged));

        /// <summary>
        /// Changing the name resolves a provider through FindMapProvider, so an unknown or
        /// unlicensed name lands on OpenStreetMap instead of failing.
        /// </summary>
        public static readonly DependencyProperty MapProviderNameProperty = DependencyProperty.Register("MapProviderName", typeof(string), typeof(GMapControlEx), new PropertyMetadata(null, OnMapProviderNameChanged));

        public ICommand CenterMapCommand { get; private set; }

        public ICommand ZoomInCommand { get; private set; }

        public ICommand ZoomOutCommand { get; private set; }

        public ICommand OpenMapCommand { get; private set; }

        public ICommand MapHelpCommand { get; private set; }

        public ICommand SetMapProviderCommand { get; private set; }
        
        public ICommand ExportToHtmlCommand { get; private set; }

        /// <summary>
        /// Allow child control disable to open new map dialog.
        /// </summary>
        public bool AllowOpenNewMap { get; set; }

        /// <summary>
        /// Set if control center map after model changed
        /// </summary>
        public bool CenterAfterChangeModel { get; set; }

        #endregion

        /// <summary>
        /// Popups pinned by left clicks; they stay in Markers until RemovePinnedMarker takes them
        /// out, and ReloadModel drops them when the model changes.
        /// </summary>
        private List<GMapPinnedInfoMarker> _pinnedMarkers = new List<GMapPinnedInfoMarker>();
        /// <summary>
        /// After ReloadModel each loaded object sits in exactly one of these two maps, starting in
        /// the unhighlighted one; SetObjectHighlighted moves it and its wrapper between them.
        /// </summary>
        private Dictionary<GeoObject, GMapGeoObjectWrapper> _unhighlightedWrappers = new Dictionary<GeoObject, GMapGeoObjectWrapper>();
        private Dictionary<GeoObject, GMapGeoObjectWrapper> _highlightedWrappers = new Dictionary<GeoObject, GMapGeoObjectWrapper>();
        /// <summary>
        /// Snapshot of the model's objects taken by ReloadModel; SetHighlight walks this list
        /// rather than the model.
        /// </summary>
        private List<GeoObject> _loadedObjects = new List<GeoObject>();
        /// <summary>
        /// Texts copied from the model; ReloadTextLayer regroups and filters them on every zoom
        /// change.
        /// </summary>
        private List<GeoText> _loadedTexts = new List<GeoText>();
        /// <summary>
        /// Text markers currently in Markers, tracked apart so ReloadTextLayer can remove just them
        /// and leave object and popup markers in place.
        /// </summary>
        private List<GMapTextMarker> _textMarkers = new List<GMapTextMarker>();
        /// <summary>
        /// Layer returned by the last open-map dialog, passed back in on the next OpenMap call.
        /// </summary>
        private TeldaVan.Core.Maps.MapLayer _lastLayer;
        /// <summary>
        /// The brush and pen caches are never cleared, so one instance per color, or per color and
        /// width pair, is reused for the control's lifetime.
        /// </summary>
        private Dictionary<Color, Brush> _solidBrushCache = new Dictionary<Color, Brush>();
        private Dictionary<Tuple<Color, float>, Pen> _penCache = new Dictionary<Tuple<Color, float>, Pen>();

        public GMapControlEx()
        {
            // The provider name stored in the project's key-value cache picks the starting map;
            // FindMapProvider falls back to OpenStreetMap.
            MapProvider = FindMapProvider(DatabaseProject.Instance.KeyValueCache.MapProvider);
            DragButton = MouseButton.Left;
            MaxZoom = 24;
            MinZoom = 1;
            ShowCenter = false;

            ContextMenu = (ContextMenu)Application.Current.Resources["MapContextMenu"];
            CenterMapCommand = new RelayCommand(p => CenterMap());
            // The zoom commands run only while the zoom stays inside the 1 to 24 range set above.
            ZoomInCommand = new RelayCommand(p => Zoom++, p => Zoom < MaxZoom);
            ZoomOutCommand = new RelayCommand(p => Zoom--, p => Zoom > MinZoom);
            // Opening maps, switching providers and exporting need the advanced_map license
            // feature; export also needs a model, because EportToHtml reads its objects and texts.
            OpenMapCommand = new RelayCommand(x => OpenMap(), x => Licensing.HasFeature("advanced_map") && AllowOpenNewMap);
            MapHelpCommand = new RelayCommand(x => HelpSystem.OpenHelp(HelpTopic.AdvancedGraphics));
            SetMapProviderCommand = new RelayCommand(x => SetMapProvider(), x=>Licensing.HasFeature("advanced_map"));
            ExportToHtmlCommand = new RelayCommand(x => ExportToHtml(), x => Licensing.HasFeature("advanced_map") && Model != null);
            CenterAfterChangeModel = true;
            AllowOpenNewMap = true;
            
            // Other code finds the control that shows a given model by sending
            // MapModelFindControl, and HandleFindModel answers by filling in the message.
            Messenger.Default.Register<MapModelFindControl>(this, HandleFindModel);
            Messenger.Default.Register<ReloadTextMarkers>(this, HandleReloadTextMarkers);
            // Text culling works in screen pixels, so each zoom change recomputes which texts stay
            // visible.
            OnMapZoomChanged += new MapZoomChanged(GMapControlEx_OnMapZoomChanged);
        }

        public Brush GetSolidBrush(Color color)
        {
            // Transparent yields a null brush that is not cached; GetPen passes that null on,
            // which gives a pen with no brush.
            if (color == Colors.Transparent)
            {
                return null;
            }
            if (!_solidBrushCache.ContainsKey(color))
            {
                _solidBrushCache[color] = new SolidColorBrush(color);
            }
            return _solidBrushCache[color];
        }

        public Pen GetPen(Color color, float lineWidth)
        {
            // The key pairs color with width, so red at width 1 and red at width 2 become two
            // cached pens that share one cached brush.
            var key = Tuple.Create(color, lineWidth);
            if (!_penCache.ContainsKey(key))
            {
                _penCache[key] = new Pen(GetSolidBrush(color), lineWidth);
            }
            return _penCache[key];
        }

        public Brush GetSolidBrush(string color)
        {
            // A null string yields the shared transparent brush instead of null, unlike the Color
            // overload for Colors.Transparent.
            if (color == null)
            {
                return Brushes.Transparent;
            }

            // ConvertFromString throws on text it cannot parse, so a malformed color string reaches
            // the fallback through the catch.
            Color? hex;
            try
            {
                // The as cast leaves null when the converter returns anything other than a Color,
                // and that null also ends at the transparent fallback.
                hex = System.Windows.Media.ColorConverter.ConvertFromString(color) as Color?;
            }
            catch (FormatException)
            {
                hex = null;
            }
            if (hex != null)
            {
                return GetSolidBrush((Color)hex);
            }

            return Brushes.Transparent;
        }

        public Pen GetPen(string color, float lineWidth)
        {
            // A null string yields no pen at all, rather than a transparent one.
            if (color == null)
            {
                return null;
            }

            // Only a converted Color reaches the cached overload; any other result returns null.
            var hex = System.Windows.Media.ColorConverter.ConvertFromString(color) as Color?;
            if (hex != null)
            {
                return GetPen((Color)hex, lineWidth);
            }

            return null;
        }

        private void GMapControlEx_OnMapZoomChanged()
        {
            ReloadTextLayer();
        }
        
        private void HandleReloadTextMarkers(ReloadTextMarkers obj)
        {
            // The message is matched against DataContext, not the Model property, and messages for
            // other models are ignored.
            if (obj.Model != DataContext)
            {
                return;
            }
            ReloadTextLayer();
            // Redraws after the text markers have been replaced.
            ForceUpdateOverlays();
        }

        public void ExportToHtml()
        {
            var dialog = new SaveFileDialog();
            dialog.Filter = "HTML Files (*.html)|*.html";

            if (dialog.ShowDialog() == true)
            {
                EportToHtml(dialog.FileName);
            }
        }

        private void EportToHtml(string fileName)
        {
            using (var s = new StreamWriter(fileName))
            {
                using (var writer = new OpenLayersWriter(s))
                {
                    // The exported page opens at the current map center and zoom.
                    writer.StartLatitude = Position.Lat;
                    writer.StartLongitude = Position.Lng;
                    writer.StartZoom = this.Zoom;
                    writer.SaveObjects(Model.Objects, Model.Texts);
                }
            }
            // The file is opened with the shell's default handler only after both writers have
            // been disposed and flushed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fileName) { UseShellExecute = true });
        }

        private GMapProvider FindMapProvider(string name)
        {
            // Resolution order: a null name or a missing advanced_map feature gives OpenStreetMap,
            // then a WMS project item, then a lookup by provider name.
            if (name == null)
            {
                return GMapProviders.OpenStreetMap;
            }

            if (!Licensing.HasFeature("advanced_map"))
            {
                return GMapProviders.OpenStreetMap;
            }

            if (Licensing.HasFeature("wms_layers"))
            {
                // A name ending in .wms is looked up as a project item; only a WmsLayerProjectItem
                // becomes a WMS provider, and anything else falls through to the name lookup
                // below.
                if (name.EndsWith(".wms"))
                {
                    ProjectItemBase item = DatabaseProject.Instance.Items.Get(name, null);
                    if (item != null && item is WmsLayerProjectItem)
                    {
                        WmsLayerProjectItem wmsAsProvider = (WmsLayerProjectItem)item;
                        return new WmsGMapProvider(wmsAsProvider);
                    }
                }
            }

            // Matching is by exact Name, and an unknown name falls back to OpenStreetMap.
            var provider = GMapProviders.List.FirstOrDefault(x => x.Name == name);
            if (provider == null)
            {
                provider = GMapProviders.OpenStreetMap;
            }

            return provider;
        }
        
        public void SetMapProvider()
        {
            var model = new MapProviderDialogModel(MapProvider);
            if (Injecting.Dialog.ShowMapProviderDialog(model))
            {
                this.MapProvider = model.SelectedProvider;
                // When the control is bound to a provider name, the choice is written back to
                // MapProviderName, which resolves it again through FindMapProvider; otherwise it
                // is stored in the project's key-value cache, where the constructor reads it next
                // time.
                if (!string.IsNullOrEmpty(this.MapProviderName))
                {
                    this.MapProviderName = this.MapProvider.Name;
                }
                else 
                {
                    DatabaseProject.Instance.KeyValueCache.MapProvider = this.MapProvider.Name;
                }
            }
        }

        public void CenterMap()
        {
            DoCenterMap(calledByUser: true);
        }

        private void AutoCenterMap()
        {
            DoCenterMap(calledByUser: false);
        }

        /// <summary>
        /// Centers map if called automatically and auto-center option enabled or if called by user.
        /// </summary>
        private void DoCenterMap(bool calledByUser)
        {
            var model = Model;
            if (model == null)
            {
                return;
            }

            // Automatic centering happens for the first model that has points; later automatic
            // calls are skipped when CenterAfterChangeModel is off, while user calls always
            // center.
            if (_wasCentered && !CenterAfterChangeModel && !calledByUser)
            {
                return;
            }

            // With no points there is nothing to fit, and _wasCentered stays false, so a later
            // model can still be auto-centered.
            if (!model.Objects.SelectMany(x => x.Points).Any())
            {
                return;
            }

            _wasCentered = true;
            var rect = new GeoRectangle(model.Objects);
            // RectLatLng takes top latitude, left longitude, width and height; objects spanning
            // latitude 49 to 50 and longitude 14 to 16 give (50, 14, 2, 1), and SetZoomToFitRect
            // then picks the zoom.
            RectLatLng df = new RectLatLng(rect.Maximum.Latitude, rect.Minimum.Longitude, rect.SizeLongitude, rect.SizeLatitude);
            SetZoomToFitRect(df);
        }

        public void ZoomIn()
        {
            if (this.Zoom < this.MaxZoom)
            {
                this.Zoom++;
            }
        }

        public void ZoomOut()
        {
            if (this.Zoom > this.MinZoom)
            {
                this.Zoom--;
            }
        }

        public bool ZoomInEnabled
        {
            get { return this.Zoom < this.MaxZoom; }
        }

        public bool ZoomOutEnabled
        {
            get { return this.Zoom > this.MinZoom; }
        }

        private void HandleFindModel(MapModelFindControl obj)
        {
            if (obj.Model == this.Model)
            {
                // The reply is written into the message itself, so the sender reads Control after
                // Send returns and finds it unset if no control matched.
                obj.Control = this;
            }
        }

        #region Models
        private void OpenMap()
        {
            var dlg = new ShowInMapDialogModel(_lastLayer, LayerType.Project);
            if (Injecting.Dialog.ShowInMap(dlg))
            {
                // The dialog acts on the current model's objects and returns the layer to remember
                // for the next call.
                _lastLayer = dlg.PerformAction(Model.Objects);
            }
        }

        public MapModel Model
        {
            get { return (MapModel)GetValue(ModelProperty);}
            set { SetValue(ModelProperty, value); }
        }

        static void OnModelChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            GMapControlEx ctrl = (GMapControlEx)obj;
            ctrl.ReloadModel();
        }
        #endregion

        #region Map Provider Name

        public string MapProviderName
        {
            get { return (string)GetValue(MapProviderNameProperty); }
            set { SetValue(MapProviderNameProperty, value); }
        }

        static void OnMapProviderNameChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            GMapControlEx ctrl = (GMapControlEx)obj;
            // Every name change, including SetMapProvider's write-back, resolves the provider
            // again.
            ctrl.MapProvider = ctrl.FindMapProvider(ctrl.MapProviderName);
        }
        #endregion

        private void ReloadModel()
        {
            // clear model 
            Markers.Clear();
            // Clearing every tracking list together with Markers keeps them consistent, and a null
            // model then leaves an empty map.
            _pinnedMarkers.Clear();
            _highlightedWrappers.Clear();
            _loadedObjects.Clear();
            _loadedTexts.Clear();
            _unhighlightedWrappers.Clear();
            _textMarkers.Clear();

            var model = Model;
            if (model == null)
            {
                return;
            }

            // load model
            this._dupregpt = new DuplicatePointsRegister();
            foreach (var obj in model.Objects)
            {
                if (obj.GeoType == GeoObjectType.Point)
                {
                    obj.Points.ForEach(this._dupregpt.RegisterPoint);
                }
            }

            this._dupregline = new DuplicateLinesRegister();
            foreach (var obj in model.Objects)
            {
                if (obj.GeoType == GeoObjectType.Line)
                {
                    obj.Lines.ForEach(x => _dupregline.RegisterLine(x, obj.Identifier));
                }
            }

            foreach (var obj in model.Objects)
            {
                _loadedObjects.Add(obj);
                // Every object starts unhighlighted, so _highlightedWrappers is empty after
                // loading.
                var wrapper = new GMapGeoObjectWrapper(obj, this._dupregpt, this._dupregline, false);
                _unhighlightedWrappers[obj] = wrapper;
                Markers.Add(wrapper);
            }

            foreach (var txt in model.Texts)
            {
                _loadedTexts.Add(txt);
            }

            ReloadTextLayer();
            ForceUpdateOverlays();
            // necessary, zoom is recalculated after markers are loaded
            Application.Current.Dispatcher.BeginInvoke(new Action(AutoCenterMap));
        }

        private void ReloadTextLayer()
        {
            _textMarkers.ForEach(x => Markers.Remove(x));
            _textMarkers.Clear();

            var textsGrouped = new Dictionary<PointLatLng, GeoTextList>();
            foreach (var text in _loadedTexts)
            {
                var key = new PointLatLng(text.Latitude, text.Longitude);
                // Texts are grouped by exact latitude and longitude, so only texts at identical
                // coordinates share a GeoTextList.
                if (!textsGrouped.ContainsKey(key))
                {
                    textsGrouped[key] = new GeoTextList();
                }

                // The test uses the incoming text's SelectOneValue, so a text without that flag is
                // always added, even when its origin is already present.
                if (text.SelectOneValue && textsGrouped[key].Any(x => x.Origin == text.Origin))
                { 
                    // if select-one-value is TRUE and we already have value from this origin, then ignore (no operator, becouse operator makes no sense)
                    continue;
                }
                textsGrouped[key].Add(text);
            }
            var listPrefiltered = new List<GeoTextList>(textsGrouped.Values);
            // Groups with more texts come first, and ties go to the smaller ClusterDistance, so
            // larger groups claim screen space before the culling below.
            listPrefiltered.Sort((a,b) =>
                {
                    int countDiff = b.Count - a.Count;
                    if (countDiff != 0)
                    {
                        return countDiff;
                    }
                    double distance = (a.ClusterDistance - b.ClusterDistance);
                    if (distance != 0)
                    {
                        return Math.Sign(distance);
                    }
                    return 0;
                });

            // Screen positions of the groups already placed in this pass.
            var realizedTextPositions = new List<GMap.NET.GPoint>();
            foreach (var obj in listPrefiltered)
            {
                var pt = new PointLatLng(obj.Latitude, obj.Longitude);
                var realizedPt = FromLatLngToLocal(pt);
                double distance = obj.ClusterDistance;

                bool show;
                // The first group, or a group with zero ClusterDistance, is always shown; any
                // other group needs every placed text to be at least ClusterDistance pixels away,
                // so a distance of 30 with the nearest placed text 20 pixels off hides it.
                if (distance == 0 || realizedTextPositions.Count == 0)
                {
                    show = true;
                }
                else
                {
                    double nearest = realizedTextPositions.Min(x => PointDistance(x, realizedPt));
                    show = (nearest >= distance);
                }

                if (show)
                { 
                    var marker = new GMapTextMarker(obj);
                    _textMarkers.Add(marker);
                    Markers.Add(marker);

                    realizedTextPositions.Add(realizedPt);
                }
            }
        }

        private static double PointDistance(GMap.NET.GPoint a, GMap.NET.GPoint b)
        {
            // GPoint coordinates are integers, so the differences are squared as long before the
            // square root.
            long xs = (a.X - b.X);
            long ys = (a.Y - b.Y);
            return Math.Sqrt(xs * xs + ys * ys);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // Takes keyboard focus as soon as the pointer enters the map.
            Focus();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var model = Model;
            if (model == null)
            {
                return;
            }
            // Hit testing compares screen positions and projects every point and line end of every
            // object on each mouse move.
            var pt = e.GetPosition(this);
            PointLatLng ptl = new PointLatLng();
            List<GeoInfoValue> info = new List<GeoInfoValue>();
            HashSet<GeoObject> itemsUnderCursor = new HashSet<GeoObject>();

            foreach (var obj in model.Objects)
            {
                bool found = false;

                foreach (var point in obj.Points)
                {
                    var ll = new PointLatLng(point.Latitude, point.Longitude);
                    var tst = FromLatLngToLocal(ll);
                    double dx = tst.X - pt.X;
                    double dy = tst.Y - pt.Y;

                    // A point within 5 pixels is a hit; each hit adds its info and moves the popup
                    // anchor, so when several points are hit the last one wins.
                    if (Math.Sqrt(dx * dx + dy * dy) < 5)
                    {
                        info.AddRange(point.InfoData);
                        ptl = ll;
                        found = true;
                        itemsUnderCursor.Add(obj);
                    }
                }

                // Lines are tested only when none of the object's own points was hit.
                if (!found)
                {
                    int nline = 0;
                foreach (var line in obj.Lines)
                {
                    var a = new PointLatLng(line.A.Latitude, line.A.Longitude);
                    var b = new PointLatLng(line.B.Latitude, line.B.Longitude);
                    var ta = FromLatLngToLocal(a);
                    var tb = FromLatLngToLocal(b);
                    var l2L = new Line2D(new Point2D(ta.X, ta.Y), new Point2D(tb.X, tb.Y));

                    if (l2L.DistFromLine(new Point2D(pt.X, pt.Y)) < 5)
                    {
                                // For segment nline the info comes from points nline and nline
                                // plus 1, wrapping modulo the point count, so with 3 points
                                // segment 2 uses points 2 and 0; the popup anchors at the segment
                                // midpoint.
                                info.AddRange(obj.Points[(nline) % obj.Points.Count].InfoData);
                                info.AddRange(obj.Points[(nline + 1) % obj.Points.Count].InfoData);
                                ptl = new PointLatLng((a.Lat + b.Lat) / 2, (a.Lng + b.Lng) / 2);
                                itemsUnderCursor.Add(obj);
                    }
                        nline++;
                }
            }
            }

            if (info.Any())
            {
                ShowPopup(ptl, info);
            }
            else 
            {
                ClosePopup();
            }

            // Highlighting runs on every move, even when nothing is under the cursor, so
            // highlights clear once the pointer leaves all objects.
            SetHighlight(itemsUnderCursor);

            // Popup and highlight changes only set the flag, so the overlays are redrawn at most
            // once per mouse move.
            if (_overlaysUpdateRequired)
            { 
                ForceUpdateOverlays();
                _overlaysUpdateRequired = false;
            }
        }

        private void SetHighlight(HashSet<GeoObject> highlight)
        {
            foreach (var obj in this._loadedObjects)
            {
                // An object counts as highlighted when it is under the cursor or shares a
                // non-empty Highlight with one that is; the check below turns off any object whose
                // own Highlight is empty, even one directly under the cursor.
                var isHighlighted = highlight.Contains(obj) || (!string.IsNullOrEmpty(obj.Highlight) && highlight.Any(x => x.Highlight == obj.Highlight));
                if (string.IsNullOrEmpty(obj.Highlight))
                {
                    isHighlighted = false; // skip highlights (items highlighted only becose of same Highlight attribute, if Highlight is null, skip)
                }

                if (SetObjectHighlighted(obj, isHighlighted))
                {
                    this._overlaysUpdateRequired = true;
                }
            }
        }

        /// <summary>
        /// Switch background of prototype (in cached) and recreate highlight wrapper if required.
        /// </summary>
        private bool SetObjectHighlighted(GeoObject obj, bool isHighlighted)
        {
            // Nothing changes when the object is already in the requested state, that is, when its
            // membership in _highlightedWrappers already equals the flag.
            if (_highlightedWrappers.ContainsKey(obj) == isHighlighted)
            {
                return false;
            }

            // The new wrapper replaces the old one at the same index in Markers, which keeps the
            // drawing order; the object must be in the opposite map, or the lookup below throws.
            GMapGeoObjectWrapper wrapper = new GMapGeoObjectWrapper(obj, this._dupregpt, this._dupregline, isHighlighted);
            if (isHighlighted)
            {
                int index = Markers.IndexOf(_unhighlightedWrappers[obj]);
                _unhighlightedWrappers.Remove(obj);
                _highlightedWrappers[obj] = wrapper;
                Markers[index] = wrapper;
            }
            else
            {
                int index = Markers.IndexOf(_highlightedWrappers[obj]);
                _highlightedWrappers.Remove(obj);
                _unhighlightedWrappers[obj] = wrapper;
                Markers[index] = wrapper;
            }
            return true;
        }

        /// <summary>
        /// Popup that follows the cursor, or null when none is shown.
        /// </summary>
        GMapInfoMarker _currentInfo;
        /// <summary>
        /// Set when the first centering succeeds, whether automatic or by the user.
        /// </summary>
        bool _wasCentered = false;
        /// <summary>
        /// Built in ReloadModel and reused by every wrapper that SetObjectHighlighted creates
        /// later.
        /// </summary>
        DuplicatePointsRegister _dupregpt;
        DuplicateLinesRegister _dupregline;
        /// <summary>
        /// Set when markers change during a mouse move; OnMouseMove clears it after a single
        /// redraw.
        /// </summary>
        bool _overlaysUpdateRequired;

        private void ClosePopup()
        {
            if (_currentInfo != null)
            {
                Markers.Remove(_currentInfo);
                _currentInfo = null;
            }
        }

        private void ShowPopup(PointLatLng point, List<GeoInfoValue> info)
        {
            if (_currentInfo != null)
            {
                // The same anchor means the same popup, so the marker is not replaced and no
                // redraw is requested on small moves.
                if (_currentInfo.Position == point)
                {
                    return;
                }
            }

            ClosePopup();

            this._currentInfo = new GMapInfoMarker(point, info);
            Markers.Add(_currentInfo);
            this._overlaysUpdateRequired = true;
        }

        public void RemovePinnedMarker(GMapPinnedInfoMarker marker)
        {
            this._pinnedMarkers.Remove(marker);
            Markers.Remove(marker);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A left click while a popup is shown pins a copy with the same position and info, and
            // the hover popup stays in place.
            if (_currentInfo != null)
            {
                var pinned = new GMapPinnedInfoMarker(_currentInfo.Position, this._currentInfo.Info);
                _pinnedMarkers.Add(pinned);
                Markers.Add(pinned);
                ForceUpdateOverlays();
            }
        }
    }
}
