/*
 * Links a document to a shared ChangeSetClientModel and offers commands to revert, edit, load and
 * save its pending changes. Assigning ChangeSetClient detaches from the old model, attaches to the
 * new one and calls the RecompileChangeSet hook. Saving runs SaveChangeSet, then the confirmation
 * dialog, then SaveChangeSetCore. SaveChangeSetCore runs the SQL on a worker thread through
 * DoSaveSqlData, requests re-analysis, clears the change set and calls
 * ReloadDataWithUpdatedChangeSet. While the SQL runs, its DbCommandsRunner sits in _saveRunner so
 * CancelSave can stop it. The empty virtual methods are hooks that derived documents override.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ChangeSet;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Messages;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.QueryDesign;
using TeldaVan.Core.Utility;
using DbShell.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using Microsoft.Win32;
using RazorEngine;
using RazorEngine.Templating;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Input;
using System.Windows;
using TeldaVan.Core.Project;
using System.IO;
using DbShell.Driver.Common.ChangeSet;
using System.Threading.Tasks;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Core.Runtime;


namespace TeldaVan.Core.ContentModels
{
    /// <summary>
    /// Document with change set (grid image and neighbours related)
    /// </summary>
    public abstract class ChangeSetDocumentViewModel : DocumentViewModel, IChangeSetClient
    {
        /// <summary>
        /// Revert all row changes
        /// </summary>
        public ICommand RevertAllRowsChangesCommand { get; private set; }

        public ICommand EditChangeSetCommand { get; private set; }

        public ICommand LoadChangeSetCommand { get; private set; }

        public ICommand SaveChangeSetCommand { get; private set; }

        public ICommand CancelSaveCommand { get; private set; }

        private ChangeSetClientModel _changeSetClient;

        /// <summary>
        /// Read only inside the ChangeSetClient setter, so it must be set before the client is
        /// assigned; changing it later has no effect until the next assignment.
        /// </summary>
        public bool IsPrimaryChangeSetClient;

        public ChangeSetClientModel ChangeSetClient
        {
            get
            {
                return _changeSetClient;
            }
            // The old model is detached before being replaced so it stops tracking this document;
            // assigning the same model detaches and re-attaches it, and RecompileChangeSet runs
            // even when the new value is null.
            set
            {
                if (_changeSetClient != null)
                {
                    _changeSetClient.DetachClient(this);
                }
                _changeSetClient = value;
                if (_changeSetClient != null)
                {
                    _changeSetClient.AttachClient(this, IsPrimaryChangeSetClient);
                }

                RecompileChangeSet();
            }
        }

        /// <summary>
        /// Null when no client is attached; otherwise the model returns the compiled data it keeps
        /// for this particular document.
        /// </summary>
        protected ChangeSetCompiledModel CompiledChangeSet
        {
            get
            {
                if (_changeSetClient != null)
                {
                    return _changeSetClient.GetCompiledModel(this);
                }
                return null;
            }
        }

        public ChangeSetDocumentViewModel()
        {
            // Revert and save are enabled only when there are pending changes; edit and load need
            // just an attached client; cancel is always enabled.
            RevertAllRowsChangesCommand = new RelayCommand(p => RevertAllRowsChanges(), 
                p => HasChanges());

            EditChangeSetCommand = new RelayCommand(p => EditChangeSet(),
                p => ChangeSetClient != null);

            LoadChangeSetCommand = new RelayCommand(p => LoadChangeSet(),
                p => ChangeSetClient != null);

            // The save runs on the model's primary client, so the confirmation dialog and SQL come
            // from that document rather than necessarily this one.
            SaveChangeSetCommand = new RelayCommand(p => ChangeSetClient.PrimaryClient.SaveChangeSet(),
                p => HasChanges());

            CancelSaveCommand = new RelayCommand(p => CancelSave());
        }

        public virtual void ApplyChangeSet()
        {
        }

        public void RevertAllRowsChanges()
        {
            // Assumes a client is attached, which the command guarantees because HasChanges is
            // false without one; DispatchChanged follows so attached documents see the emptied
            // set.
            _changeSetClient.Clear();
            _changeSetClient.DispatchChanged();
        }

        public bool HasChanges()
        {
            if(_changeSetClient != null && _changeSetClient.HasChanges())
            {
                return true;
            }
            return false;
        }

        private void LoadChangeSet()
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Changeset files|*.changeset";
            // A cancelled dialog leaves the current change set untouched.
            if (dlg.ShowDialog() == true)
            {
                var cs = ChangeSetModel.LoadFromFile(dlg.FileName);
                _changeSetClient.ChangeSet = cs;
                // This document is recompiled before DispatchChanged is called on the client
                // model.
                RecompileChangeSet();
                _changeSetClient.DispatchChanged();
            }
        }

        protected virtual void RecompileChangeSet()
        {
        }

        private void EditChangeSet()
        {
            MainWindowModel.Instance.NewChangeSetWindow(_changeSetClient.ChangeSet);
        }

        protected virtual DatabaseConnectionBase GetChangeSetConnection()
        {
            return null;
        }

        /// <summary>
        /// Runs on a worker thread via Task.Run; _saveRunner is published only while Run executes
        /// and cleared in finally, so CancelSave never sees a finished runner.
        /// </summary>
        private void DoSaveSqlData(string sql)
        {
            var con = GetChangeSetConnection();
            using (var c = con.OpenConnection())
            {
                using (var runner = new DbCommandsRunner(c, sql))
                {
                    _saveRunner = runner;
                    try
                    {
                        runner.Run();
                    }
                    finally
                    {
                        _saveRunner = null;
                    }
                }
            }
        }

        private DbCommandsRunner _saveRunner;


        private void CancelSave()
        {
            // Local copy because the worker thread may clear _saveRunner between the check and the
            // call.
            var runner = _saveRunner;
            if (runner != null)
            {
                // Set before Cancel so the exception the cancelled run throws is not reported as
                // an error.
                _isSaveCancelled = true;
                runner.Cancel();
            }
        }

        private bool _isSavingData;

        public bool IsSavingData
        {
            get { return _isSavingData; }
            set 
            { 
                _isSavingData = value;
                NotifyChanged("IsSavingData");
            }
        }

        private bool _isSaveCancelled;

        /// <summary>
        /// Declared async void, so every exception is caught inside; ok becomes true only after the
        /// SQL ran, re-analysis finished and the change set was cleared, and reload happens after
        /// the busy state is reset.
        /// </summary>
        private async void SaveChangeSetCore(string sql = null)
        {
            bool ok = false;
            try
            {
                _isSaveCancelled = false;
                PushWaitMessage("Saving data, please wait...");
                NotifyChanged("IsBusy");
                IsSavingData = true;

                // With no SQL given, it is generated by dumping the change set against the
                // connection's structure into a string.
                if (sql == null)
                {
                    var sw = new StringWriter();
                    var dumper = GetChangeSetConnection().CreateDumper(sw, null);
                    ChangeSetClient.ChangeSet.DumpSql(dumper, GetChangeSetConnection().Structure);
                    sql = sw.ToString();
                }

                // Task.Run keeps the UI thread free during execution; re-analysis is awaited
                // before Clear so the structure is refreshed first.
                await Task.Run(() => DoSaveSqlData(sql));
                await GetChangeSetConnection().RequestAnalysis(false);
                ChangeSetClient.Clear();
                ok = true;
            }
            catch (Exception ex)
            {
                // Any failure after CancelSave set the flag is treated as the cancellation and
                // shown to nobody.
                if (!_isSaveCancelled)
                {
                    Dialog.Error("Error when saving data:" + ex.Message);
                }
            }
            finally
            {
                PopWaitMessage();
                NotifyChanged("IsBusy");
                IsSavingData = false;
                _isSaveCancelled = false;
            }
            if(ok)
            {
                ReloadDataWithUpdatedChangeSet();
            }
        }

        public virtual void ReloadDataWithUpdatedChangeSet()
        {
        }

        public virtual void BeforeSaveChangeSet()
        {
        }

        /// <summary>
        /// Kept between dialogs, whether confirmed or cancelled, so the next confirmation starts
        /// with the previous choices.
        /// </summary>
        private List<NameWithSchema> _deleteSkipList;

        public void SaveChangeSet()
        {
            // DispatchBeforeSave runs before the dialog model is built from the change set.
            ChangeSetClient.DispatchBeforeSave();
            var mdl = new ConfirmSaveChangeSetDialogModel(ChangeSetClient.ChangeSet, GetChangeSetConnection());
            if (_deleteSkipList != null)
            {
                mdl.ChangeSetViewModel.DeleteSkipList = _deleteSkipList;
            }
            if (Dialog.ConfirmSaveChangeSet(mdl))
            {
                _deleteSkipList = mdl.ChangeSetViewModel.DeleteSkipList;
                // Executes the text of the dialog's SQL preview document rather than regenerating
                // SQL.
                SaveChangeSetCore(mdl.ChangeSetViewModel.SqlPreviewDocument.Text);
            }
            else
            {
                _deleteSkipList = mdl.ChangeSetViewModel.DeleteSkipList;
                // On cancel the dialog may still hand back a replacement change set, which is
                // installed, recompiled and dispatched like a loaded file.
                if(mdl.UseChangeSet != null)
                {
                    ChangeSetClient.ChangeSet = mdl.UseChangeSet;
                    RecompileChangeSet();
                    ChangeSetClient.DispatchChanged();
                }
            }
        }
    }
}
