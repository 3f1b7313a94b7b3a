/*
 * Backs the options dialog. It exposes the application-wide settings singletons, the open
 * project's settings when a DatabaseProject exists, the installed packages and the project's WMS
 * layers. The constructor copies the package list while holding a lock on the manager's
 * collection, and it wraps each project WMS layer item in a view model. Settings and layer edits
 * stay in the settings objects and the WmsLayers collection until Save or Cancel. Save persists
 * the six settings pages, the project file and the layers. Cancel reloads the pages and the
 * project file. Package actions take effect at once: PackageConfigModel calls back into its owning
 * OptionsModel to add itself to Packages or remove itself from it.
 */
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Windows.Controls;
using System.Windows.Input;
using TeldaVan.Core.Maps;
using DbShell.Driver.Common.CommonDataLayer;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.ContentModels
{
    public class OptionsModel : ViewModelBase
    {
        /// <summary>
        /// Layer view models shown in the dialog. Removing one here does not touch the project
        /// until Save drops the matching project item.
        /// </summary>
        public ObservableCollection<WmsLayerViewModel> WmsLayers { get; set; } = new ObservableCollection<WmsLayerViewModel>();
        private WmsLayerViewModel _selectedLayer;

        public ICommand AddNewWmsLayerCommand { get; private set; }
        public ICommand DeleteSelectedWmsLayerCommand { get; private set; }

        public OptionsModel()
        {
            Packages = new ObservableCollection<PackageConfigModel>();
            // Holds the lock on the manager's Packages collection while copying it, so code
            // locking the same object cannot change it during the enumeration.
            lock (PackageManager.Instance.Packages)
            {
                foreach(var package in PackageManager.Instance.Packages)
                {
                    Packages.Add(new PackageConfigModel(package, this));
                }
            }
            AddPackageCommand = new RelayCommand(p => AddPackage());


            // With no project open, WmsLayers stays empty and layer edits have nowhere to be
            // saved.
            if (DatabaseProject.Instance != null)
            {
                foreach(var wmsLayer in DatabaseProject.Instance.GetItems<WmsLayerProjectItem>())
                {
                    WmsLayers.Add(new WmsLayerViewModel(wmsLayer));
                }
            }

            // Adding a layer requires the "wms_layers" licence feature. Deleting requires a
            // selected layer.
            AddNewWmsLayerCommand = new RelayCommand(p => AddNewWmsLayer(), p => Licensing.HasFeature("wms_layers"));
            DeleteSelectedWmsLayerCommand = new RelayCommand(p => DeleteSelectedWmsLayer(), p => SelectedLayer != null);
        }

        private void DeleteSelectedWmsLayer()
        {
            // Removes only the view model. Save later removes any project item that no view model
            // references.
            WmsLayers.Remove(SelectedLayer);
            SelectedLayer = null;
        }

        private void AddNewWmsLayer()
        {
            var model = new WmsLayerViewModel();
            WmsLayers.Add(model);
            // Selects the new layer so it is the one being edited and the delete command becomes
            // available.
            SelectedLayer = model;
        }

        public WmsLayerViewModel SelectedLayer
        {
            get { return _selectedLayer; }
            // Also raises IsSelectedLayer, because that property is computed from this one.
            set { _selectedLayer = value; NotifyChanged("SelectedLayer"); NotifyChanged("IsSelectedLayer"); }
        }
        public bool IsSelectedLayer { get { return SelectedLayer != null; } }

        public ICommand AddPackageCommand { get; private set; }

        private void AddPackage()
        {
            string url = Injecting.Dialog.InputBox("Please write package URL address", "http://");
            if (url == null)
                return;
            AddPackage(url);
        }

        public void AddPackage(string url)
        {
            // The inner finally pops the wait message even when the download fails. The outer
            // catch turns any exception into an error dialog, so callers such as Reinstall never
            // see it thrown.
            try
            {
                try
                {
                    MainWindowModel.Instance.PushWaitMessage("Downloading package...");
                    var package = PackageManager.Instance.AddPackage(url);
                    Packages.Add(new PackageConfigModel(package, this));
                    // Refreshes the current project after the new package is added to the list.
                    DatabaseProject.UpdateCurrentProject();
                }
                finally
                {
                    MainWindowModel.Instance.PopWaitMessage();
                }
            }
            catch (Exception ex)
            {
                Injecting.Dialog.Error("Error downloading package: " + ex.Message);
            }
        }
        public SqlSettings Sql { get { return SqlSettings.Default; } }
        public CompletionSettings Completion { get { return CompletionSettings.Default; } }
        public EditorSettings Editor { get { return EditorSettings.Default; } }
        public GeneralSettings General { get { return GeneralSettings.Default; } }
        public ConnectionSettings Connection { get { return ConnectionSettings.Default; } }
        public DataGridSettings DataGrid { get { return DataGridSettings.Default; } }

        /// <summary>
        /// Falls back to the default project settings object when no project is open.
        /// </summary>
        public Project_GeneralSettings Project_General
        {
            get
            {
                if (DatabaseProject.Instance != null)
                    return DatabaseProject.Instance.GeneralSettings;
                return Project_GeneralSettings.Default;
            }
        }

        public DataFormatSettings Project_DataFormatSettings
        {
            get
            {
                if (DatabaseProject.Instance != null)
                    return DatabaseProject.Instance.DataFormatSettings;
                // Without a project, returns a fresh object each time, so edits made through it
                // are not kept.
                return new DataFormatSettings();
            }
        }

        public bool IsProject
        {
            get
            {
                return DatabaseProject.Instance != null;
            }
        }

        /// <summary>
        /// Visits only the six application settings objects. Project-level settings are persisted
        /// separately through SaveProjectFile and LoadProjectFile.
        /// </summary>
        public void EnumPages(Action<ApplicationSettingsBase> func)
        {
            func(Sql);
            func(Completion);
            func(Editor);
            func(Connection);
            func(General);
            func(DataGrid);
        }

        public void Save()
        {
            // Saves the application settings first and then writes the project file, if a project
            // is open.
            EnumPages(pg => pg.Save());
            if (DatabaseProject.Instance != null)
            {
                DatabaseProject.Instance.SaveProjectFile();
            }
            if (DatabaseProject.Instance != null)
            {
                foreach (var wmsLayers in WmsLayers)
                {
                    wmsLayers.Save();
                }
                // Any project layer item that no longer has a view model in WmsLayers was deleted
                // in the dialog, so it is removed from the project. Matching is by reference to
                // the item.
                foreach (var item in DatabaseProject.Instance.GetItems<WmsLayerProjectItem>())
                {
                    if (!WmsLayers.Any(x => x.ProjectItem == item))
                        DatabaseProject.Instance.RemoveProjectItem(item);
                }
            }
        }

        public void Cancel()
        {
            // Reloads each settings object from storage, discarding unsaved values, and re-reads
            // the project file.
            EnumPages(pg => pg.Reload());
            if (DatabaseProject.Instance != null)
            {
                DatabaseProject.Instance.LoadProjectFile();
            }
        }

        public int AutoSaveInterval
        {
            // Adding 0.5 before truncating rounds to the nearest whole second for non-negative
            // values: 29.6 s becomes 30 and 29.4 s becomes 29.
            get { return (int)(Editor.AutoSaveInterval.TotalSeconds + 0.5); }
            set { Editor.AutoSaveInterval = TimeSpan.FromSeconds((double)value); }
        }

        public int DbUpdateCheckInterval
        {
            get { return (int)(Connection.UpdateCheckInterval.TotalSeconds + 0.5); }
            set { Connection.UpdateCheckInterval = TimeSpan.FromSeconds((double)value); }
        }

        public int CommandTimeout
        {
            get { return (int)(Connection.CommandTimeout.TotalMinutes + 0.5); }
            // The timeout is shown in whole minutes with the same rounding: 1.5 minutes becomes 2.
            set { Connection.CommandTimeout = TimeSpan.FromMinutes((double)value); }
        }

        public ObservableCollection<PackageConfigModel> Packages { get; set; }

        public bool CompletionDisabled
        {
            get { return Completion.DisableCompletion; }
            // Also raises CompletionEnabled, which depends on this value.
            set { Completion.DisableCompletion = value; NotifyChanged("CompletionDisabled"); NotifyChanged("CompletionEnabled"); }
        }

        public bool CompletionSwitchEnabled
        {
            get { return Licensing.HasFeature("code_completion"); }
        }
        public bool CompletionEnabled
        {
            // True only when completion is not switched off and the licence includes
            // "code_completion".
            get { return !CompletionDisabled && CompletionSwitchEnabled; }
        }
        public string StartPage { get; set; }
    }

    /// <summary>
    /// Wraps one PackageConfig for the package list. Each action is applied and saved immediately,
    /// not at OptionsModel.Save.
    /// </summary>
    public class PackageConfigModel
    {
        public PackageConfig Config { get; private set; }
        private OptionsModel _options;

        public PackageConfigModel(PackageConfig config, OptionsModel options)
        {
            Config = config;
            // Only one of Enable and Disable can execute at a time, depending on Config.IsEnabled.
            EnableCommand = new RelayCommand(p => SetEnabled(true), p => !Config.IsEnabled);
            DisableCommand = new RelayCommand(p => SetEnabled(false), p => Config.IsEnabled);
            UninstallCommand = new RelayCommand(p => Uninstall());
            ReinstallCommand = new RelayCommand(p => Reinstall());
            _options = options;
        }


        private void Reinstall()
        {
            // The URL is read before Uninstall, which uninstalls the config and drops this wrapper
            // before AddPackage downloads the package again.
            var url = Config.PackageUrl;
            Uninstall();
            _options.AddPackage(url);
        }

        private void Uninstall()
        {
            Config.Uninstall();
            _options.Packages.Remove(this);
            DatabaseProject.UpdateCurrentProject();
        }

        void SetEnabled(bool enabled)
        {
            Config.IsEnabled = enabled;
            // Saves the package config immediately and refreshes the project, independent of the
            // options dialog's Save or Cancel.
            Config.SaveConfig();
            DatabaseProject.UpdateCurrentProject();
        }

        public string DisplayName
        {
            get { return Config.DisplayName; }
        }

        public string Description
        {
            get { return Config.Description; }
        }

        public ICommand EnableCommand { get; private set; }
        public ICommand DisableCommand { get; private set; }
        public ICommand UninstallCommand { get; private set; }
        public ICommand ReinstallCommand { get; private set; }
    }
}
