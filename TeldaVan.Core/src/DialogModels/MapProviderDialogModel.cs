/*
 * Backs a map provider picker whose state is held in a few fields. _selectedProvider holds one of
 * four built-in providers. _otherProvider holds a provider from the full GMap list.
 * _selectedWmsMap and _isWmsMap hold a project WMS layer. Each choice setter rewrites these fields
 * and calls NotifyChangedAll, which keeps the radio buttons and SelectedProvider in step.
 */
using TeldaVan.Core.Maps;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using GMap.NET.MapProviders;
using System.Collections.Generic;
using System.Windows.Input;

namespace TeldaVan.Core.DialogModels
{
    public class MapProviderDialogModel: ViewModelBase
    {
        /// <summary>
        /// The setters and the constructor keep at most one of these two flags true;
        /// _isOtherProvider takes precedence in SelectedProvider.
        /// </summary>
        bool _isOtherProvider;
        bool _isWmsMap;

        public ICommand ConfigureWmsLayersCommand { get; private set; }

        public GMapProvider OtherProvider
        {
            get { return _otherProvider;  }
            // Assigning a provider here does not switch to the Other choice; IsOther must be set
            // for SelectedProvider to return it.
            set 
            { 
                _otherProvider = value; 
                NotifyChangedAll();
            }
        }

        public GMapProvider SelectedProvider
        {
            // Order of checks: Other, then WMS when a layer is chosen, then the built-in provider,
            // then OpenStreetMap. Example: WMS mode with a null SelectedWmsMap and a null
            // _selectedProvider gives OpenStreetMap. Each WMS read creates a new WmsGMapProvider.
            get
            {
                if (_isOtherProvider)
                {
                    return _otherProvider;
                }
                if (_isWmsMap && _selectedWmsMap!=null)
                {
                    return new WmsGMapProvider(_selectedWmsMap);
                }
                if (_selectedProvider!=null)
                {
                    return _selectedProvider;
                }
                return GMapProviders.OpenStreetMap;
            }
        }

        public MapProviderDialogModel(GMap.NET.MapProviders.GMapProvider provider)
        {
            _selectedProvider = provider;
            _otherProvider = provider;
            _isOtherProvider = false;
            // A WMS provider reopens in WMS mode with its layer. Any other provider that is none
            // of the four built-ins counts as Other. Those getters work here because
            // _selectedProvider is already set and _isOtherProvider is still false.
            if (provider is WmsGMapProvider)
            {
                WmsGMapProvider wmsProvider = (WmsGMapProvider)(object)provider;
                _selectedWmsMap = wmsProvider.ProjectItem;
                _isWmsMap = true;
            }
            else
            {
                _isOtherProvider = !IsOpenStreetMap && !IsGoogleSatellite && !IsGoogleMaps && !IsBingMap;
            }

            // The command can run only when the wms_layers feature is licensed.
            ConfigureWmsLayersCommand=new RelayCommand(p=>ConfigureWmsLayers(), p=>Licensing.HasFeature("wms_layers"));
        }

        void ConfigureWmsLayers()
        {
            MainWindowModel.Instance.ShowOptions("WmsLayers");
            // Makes bindings read WmsMaps again from the project once the options page has been
            // shown.
            NotifyChanged("WmsMaps");
        }

        private void NotifyChangedAll()
        {
            NotifyChanged("IsOpenStreetMap");
            NotifyChanged("IsGoogleMaps");
            NotifyChanged("IsGoogleSatellite");
            NotifyChanged("IsBingMap");
            NotifyChanged("IsOther");
            NotifyChanged("SelectedProvider");
            NotifyChanged("IsWmsMap");
            NotifyChanged("SelectedWmsMap");
        }

        public bool IsOpenStreetMap
        {
            get
            {
                // The getter does not check _isWmsMap. Entering WMS mode sets _selectedProvider to
                // null, which makes all four built-in getters false.
                return !_isOtherProvider && _selectedProvider == GMapProviders.OpenStreetMap;
            }
            // The assigned value is ignored: any assignment selects OpenStreetMap and leaves WMS
            // and Other modes. The other built-in setters follow the same pattern.
            set
            {
                _isOtherProvider = false;
                _isWmsMap = false;
                _selectedProvider = GMapProviders.OpenStreetMap;
                NotifyChangedAll();
            }
        }

        public bool IsGoogleMaps
        {
            get
            {
                return !_isOtherProvider && _selectedProvider == GMapProviders.GoogleMap;
            }
            set
            {
                _isOtherProvider = false;
                _isWmsMap = false;
                _selectedProvider = GMapProviders.GoogleMap;
                NotifyChangedAll();
            }
        }

        public bool IsGoogleSatellite
        {
            get
            {
                return !_isOtherProvider && _selectedProvider == GMapProviders.GoogleSatelliteMap;
            }
            set
            {
                _isOtherProvider = false;
                _isWmsMap = false;
                _selectedProvider = GMapProviders.GoogleSatelliteMap;
                NotifyChangedAll();
            }
        }

        public bool IsBingMap
        {
            get
            {
                return !_isOtherProvider && _selectedProvider == GMapProviders.BingMap;
            }
            set
            {
                _isOtherProvider = false;
                _isWmsMap = false;
                _selectedProvider = GMapProviders.BingMap;
                NotifyChangedAll();
            }
        }


        public bool IsWmsMap
        {
            get
            {
                return _isWmsMap;
            }
            // The assigned value is ignored. Any assignment enters WMS mode and clears the
            // built-in choice but keeps the chosen layer.
            set 
            {
                _isOtherProvider = false;
                _selectedProvider = null;
                _isWmsMap = true;
                NotifyChangedAll();
            }
        }

        

        public bool IsOther
        {
            get
            {
                return _isOtherProvider;
            }
            // Unlike the other setters, this one uses the value and leaves _selectedProvider
            // alone, so clearing it falls back to the previous built-in choice.
            set
            {
                _isOtherProvider = value;
                _isWmsMap = false;
                NotifyChangedAll();
            }
        }

        public List<GMapProvider> MapProviders
        {
            get { return GMapProviders.List; }
        }

        GMap.NET.MapProviders.GMapProvider _otherProvider;
        GMap.NET.MapProviders.GMapProvider _selectedProvider;

        public List<WmsLayerProjectItem> WmsMaps
        {
            get
            {
                return DatabaseProject.Instance.GetItems<WmsLayerProjectItem>();
            }
        }

        WmsLayerProjectItem _selectedWmsMap;
        public WmsLayerProjectItem SelectedWmsMap
        {
            get { return _selectedWmsMap; }
            set 
            {
                _selectedWmsMap = value; 
                NotifyChangedAll(); 
            }
        }

        public bool IsWmsEnabled
        {
            get
            {
                return Licensing.HasFeature("wms_layers");
            }
        }
    }
}
