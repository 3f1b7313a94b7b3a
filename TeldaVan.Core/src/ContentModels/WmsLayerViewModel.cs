/*
 * Editor model for a WMS map layer. It keeps the service URL, layer name, projection and display
 * name in its own fields, which start at WGS1984 / 4326 or come from an existing project item. The
 * Connect command downloads the service definition and lists its layer names. Save writes the
 * fields into the project item, creating and adding a new item when there is none.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Maps;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.ContentModels
{
    public class WmsLayerViewModel : ViewModelBase
    {
        /// <summary>
        /// This stays null for a model built with the parameterless constructor until Save creates
        /// the item.
        /// </summary>
        private WmsLayerProjectItem _projectItem;
        
        private string _serviceUrl;
        private string _layerName;
        private string _projection;
        private int _projectionEpsgCode;

        /// <summary>
        /// Placeholder display name; the LayerName setter replaces it only while it is still in
        /// place.
        /// </summary>
        private const string NONAME = "(no name)";

        public List<string> LayerNames { get; set; }
        public ICommand ConnectCommand { get; private set; }

        /// <summary>
        /// Reported as busy for exactly as long as Connect is in progress.
        /// </summary>
        public override bool BackgroundProcessRunning
        {
            get
            {
                return IsConnecting;
            }
        }

        private string _displayName = NONAME;
        
        public WmsLayerViewModel()
        {
            LayerNames = new List<string>();
            _projection = "WGS1984";
            _projectionEpsgCode = 4326;
            // The command ignores its parameter.
            ConnectCommand = new RelayCommand(p => Connect());
        }

        public WmsLayerProjectItem ProjectItem
        {
            get
            {
                return _projectItem;                
            }
        }

        /// <summary>
        /// Values are copied out of the item, so edits stay in this model until Save writes them
        /// back.
        /// </summary>
        public WmsLayerViewModel(WmsLayerProjectItem projectItem)
            : this()
        {
            _projectItem = projectItem;
            _serviceUrl = _projectItem.ServiceUrl;
            _layerName = _projectItem.LayerName;
            _projection = _projectItem.Projection;
            _projectionEpsgCode = _projectItem.ProjectionEpsgCode;
            _displayName = _projectItem.DisplayName;
        }
        
        public bool IsConnecting { get; set; }

        /// <summary>
        /// This is async void, so a failed download is not caught here, but the finally block still
        /// clears IsConnecting.
        /// </summary>
        private async void Connect()
        {
            try
            {
                IsConnecting = true;
                NotifyChanged("IsConnecting");
                WmsDefinition wms = await WmsDefinition.DownloadTask(ServiceUrl);
                // A new list is filled and then announced through LayerNames, because a plain List
                // raises no change notifications of its own.
                LayerNames = new List<string>();
                foreach (WmsLayer layer in wms.Layers)
                {
                    LayerNames.Add(layer.Name);
                }
                NotifyChanged("LayerNames");                
            }
            finally
            {
                IsConnecting = false;
                NotifyChanged("IsConnecting");
            }
        }

        public string ServiceUrl
        {
            get
            {
                return _serviceUrl;
            }
            set
            {
                _serviceUrl = value;
                NotifyChanged("ServiceUrl");
            }
        }


        public string LayerName
        {
            get
            {
                return _layerName;
            }
            set
            {
                _layerName = value;
                NotifyChanged("LayerName");
                // The display name is filled in only while it equals the placeholder; choosing
                // "roads" sets it to "roads", and later layer changes leave it alone.
                if (DisplayName == NONAME && !string.IsNullOrEmpty(value))
                    DisplayName = value;
            }
        }

        public string Projection
        {
            get
            {
                return _projection;
            }
            set
            {
                _projection = value;
                NotifyChanged("Projection");
            }
        }

        public int ProjectionEpsgCode
        {
            get
            {
                return _projectionEpsgCode;
            }
            set
            {
                _projectionEpsgCode = value;
                NotifyChanged("ProjectionEpsgCode");
            }
        }

        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
                NotifyChanged("DisplayName");
            }
        }
        
        /// <summary>
        /// Requires _projectItem to be non-null; Save ensures this.
        /// </summary>
        private void SavePropertiesToProjectItem()
        {
            _projectItem.ServiceUrl = _serviceUrl;
            _projectItem.LayerName = _layerName;
            _projectItem.Projection = _projection;
            _projectItem.ProjectionEpsgCode = _projectionEpsgCode;
            _projectItem.DisplayName = _displayName;
        }

        public void Save()
        {
            if (_projectItem == null)
            {
                // A new item gets its properties before it is added to the project, while an
                // existing item is saved in place.
                _projectItem = new WmsLayerProjectItem(DatabaseProject.Instance);
                SavePropertiesToProjectItem();
                DatabaseProject.Instance.AddProjectItem(_projectItem);
            }
            else
            {
                SavePropertiesToProjectItem();
                DatabaseProject.Instance.SaveProjectItem(_projectItem);
            }
        }
    }
}
