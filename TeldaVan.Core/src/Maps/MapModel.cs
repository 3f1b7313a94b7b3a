/*
 * Holds one snapshot of map objects and texts for display, plus UI commands that delegate to the
 * map control showing it. The control is found lazily through a messenger request, so the commands
 * stay disabled until a recipient answers. Exporting and choosing a map provider also require the
 * advanced map licensing feature.
 */
using TeldaVan.Core.Messages;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.Generic;
using System.Windows.Input;


namespace TeldaVan.Core.Maps
{
    public class MapModel
    {
        public MapModel(IEnumerable<GeoObject> objects, IEnumerable<GeoText> texts = null)
        {
            // Copies the given sequences into new lists, so Merge and later AddRange calls leave
            // the caller's collections unchanged.
            Objects = new List<GeoObject>(objects);
            Texts = new List<GeoText>();
            if (texts != null)
                Texts.AddRange(texts);

            CenterMapCommand = new RelayCommand(p => MapControl.CenterMap(), p => MapControl != null);
            ZoomInCommand = new RelayCommand(p => MapControl.ZoomIn(), p => MapControl != null && MapControl.ZoomInEnabled);
            ZoomOutCommand = new RelayCommand(p => MapControl.ZoomOut(), p => MapControl != null && MapControl.ZoomOutEnabled);
            ExportToHtmlCommand = new RelayCommand(p => MapControl.ExportToHtml(), p => MapControl != null && Project.Licensing.HasFeature("advanced_map"));
            SetMapProviderCommand = new RelayCommand(p => MapControl.SetMapProvider(), p => MapControl != null && Project.Licensing.HasFeature("advanced_map"));
        }

        private IMapControl _control;

        public ICommand CenterMapCommand { get; private set; }
        public ICommand ZoomInCommand { get; private set; }
        public ICommand ZoomOutCommand { get; private set; }
        public ICommand ExportToHtmlCommand { get; private set; }
        public ICommand SetMapProviderCommand { get; private set; }

        public List<GeoObject> Objects;

        public List<GeoText> Texts;

        public IMapControl MapControl
        {
            get
            {
                // While no recipient fills the message's Control, the lookup repeats on each
                // access; once a control is found it is cached.
                if (_control == null)
                {
                    var msg = new MapModelFindControl {Model = this};
                    Messenger.Default.Send(msg);
                    _control = msg.Control;
                }
                return _control;
            }
        }

        /// <summary>
        /// If either side is null, the other instance itself is returned; otherwise a new model
        /// holds model1's items followed by model2's.
        /// </summary>
        public static MapModel Merge(MapModel model1, MapModel model2)
        {
            if (model1 == null)
                return model2;
            if (model2 == null)
                return model1;
            var model = new MapModel(model1.Objects, model1.Texts);
            model.Objects.AddRange(model2.Objects);
            model.Texts.AddRange(model2.Texts);
            return model;
        }
    }
}
