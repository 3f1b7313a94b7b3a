/*
 * Holds one input file chosen for a file source tablespace and analyses it lazily into the
 * tablespace items it exports. Setting FileName notifies the owning tablespace and calls Reset,
 * which raises a load version and drops the cached items. The next read of ExportedItems starts an
 * asynchronous analysis on a worker task through the parent's AnalyseInputFile. When the analysis
 * finishes, its result or error is kept only if the version has not changed, and a new load starts
 * if it has. Name matching accepts the file name with or without its extension and ignores case.
 */
using TeldaVan.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.CommonDataLayer;
using System.IO;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.Jobs
{
    public class FileSourceItem : ViewModelBase
    {
        FileSourceTablespaceModel _parent;

        public ICommand RemoveCommand { get; private set; }


        string _fileName;
        /// <summary>
        /// The setter calls into _parent, so the parent must already be set when this is assigned;
        /// the constructor sets it.
        /// </summary>
        [XmlElem]
        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                NotifyChanged("FileName");
                _parent.NotifyChangedTablespace(false);
                Reset();
            }
        }

        public string Name
        {
            get
            {
                return Path.GetFileName(FileName);
            }
        }

        public string SimpleName
        {
            get
            {
                return Path.GetFileNameWithoutExtension(FileName);
            }
        }

        public bool IsError
        {
            get
            {
                return _errorMessage != null;
            }
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                _errorMessage = value;
                NotifyChanged("ErrorMessage");
                NotifyChanged("IsError");
            }
        }


        List<TablespaceItem> _exportedItems;
        bool _loadingExportedItems = false;
        /// <summary>
        /// Incremented by Reset; each load compares the value it captured at the start with the
        /// current one to tell whether its result is stale.
        /// </summary>
        int _loadVersion = 0;
        public List<TablespaceItem> ExportedItems
        {
            get
            {
                // A failed file gives an empty list instead of starting a new analysis on every
                // read; Reset clears the error, and the next read retries.
                if (IsError)
                    return new List<TablespaceItem>();
                // The load continues in the background, so this returns null until the analysis
                // completes; listeners get the list after the ExportedItems change notification.
                if (_exportedItems == null)
                    LoadExportedItems();
                return _exportedItems;
            }
        }

        public TablespaceItem FirstExportedItem
        {
            get
            {
                // Unlike ExportedItems, this never starts loading; it returns null until the
                // analysis has finished.
                if (_exportedItems == null)
                    return null;
                return _exportedItems.FirstOrDefault();
            }
        }

        async void LoadExportedItems()
        {
            // Prevents overlapping analyses; if the version changes during a load, the check at
            // the end starts the load again.
            if (_loadingExportedItems)
                return;
            _loadingExportedItems = true;
            int version = _loadVersion;
            try
            {
                SetWaitMessage("Analysing input file");
                List<TablespaceItem> items = null;
                await Task.Run(() =>
                    {
                        items = _parent.AnalyseInputFile(this);
                    });
                // Example: a load starts at version 3, then FileName changes and Reset makes it 4;
                // the result belongs to the old file and is dropped, and the check at the end
                // reloads for version 4.
                if (version == _loadVersion)
                {
                    _exportedItems = items;
                    ErrorMessage = null;
                }
            }
            catch (Exception ex)
            {
                if (version == _loadVersion)
                    ErrorMessage = ex.Message;
            }
            finally
            {
                ClearWaitMessage();
            }
            // Runs after success, failure or a stale result, so listeners refresh after every load
            // attempt.
            _parent.NotifyChangedTablespace(false);
            NotifyChanged("ExportedItems");
            _loadingExportedItems = false;
            if (version != _loadVersion)
                LoadExportedItems();

        }

        public FileSourceItem(FileSourceTablespaceModel parent)
        {
            this._parent = parent;
            RemoveCommand = new RelayCommand(p => Remove());
        }

        void Remove()
        {
            _parent.Files.Remove(this);
            _parent.DataTransfer.Modify();
        }

        public bool HasName(string name)
        {
            // Example: for "C:\data\Orders.csv", both "orders" and "Orders.CSV" match.
            if (Path.GetFileNameWithoutExtension(FileName).ToLower() == name.ToLower())
                return true;
            if (Path.GetFileName(FileName).ToLower() == name.ToLower())
                return true;
            return false;
        }

        public void Reset()
        {
            _loadVersion++;
            _exportedItems = null;
            // Clearing the message also clears IsError, so the next read of ExportedItems analyses
            // the file again.
            ErrorMessage = null;
            NotifyChanged("ExportedItems");
        }

        public TablespaceItem FindExportedItem(string name)
        {
            if (_exportedItems == null)
                return null;
            // Returns null while the analysis has not finished, because _exportedItems is still
            // null.
            return _exportedItems.FirstOrDefault(x => x.HasName(name));
        }

    }
}
