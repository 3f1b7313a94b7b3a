/*
 * Drives a dialog that lists the rows collected in a related-data set, loads missing or referenced
 * rows from a database, and can copy the set into a local SQLite database. A load clones the
 * current data set, marks on the clone what to fetch, fills it on a worker thread, and swaps it in
 * only if no stop has replaced it in the meantime. The per-table row models call back into the
 * dialog through LoadData, RedisplayAll and CloseDatabase. Selecting a tab index of 1 or more
 * builds a temporary local database from the current set, and reloads or unloads discard that copy
 * so it is rebuilt from fresh data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TeldaVan.Core.Utility;
using DbShell.DataSet.DataSetModels;
using TeldaVan.Core.Messages;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.LocalDb;
using System.Threading.Tasks;
using System.IO;
using TeldaVan.Core.Project;
using System.Data.Common;
using TeldaVan.Core.Jobs;
using System.Windows;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.DialogModels
{
    public class RelatedDataDialogModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The data set on display; a finished load replaces it with the filled clone rather than
        /// changing it in place.
        /// </summary>
        DataSetModel _dataSet;
        /// <summary>
        /// The clone a running load is filling; it is non-null exactly while loading and is
        /// compared by reference to tell whether a finished load still counts.
        /// </summary>
        DataSetModel _loadingDs;
        DatabaseConnectionBase _connection;

        public ICommand StopLoadingCommand { get; private set; }

        public ICommand LoadMissingCommand { get; private set; }

        public ICommand SaveToLocalDbCommand { get; private set; }

        public DataDuplicatorStep DuplicatorModel { get; private set; }

        public DataSetModel DataSet
        {
            get { return _dataSet; }
        }

        int _currentTabIndex;
        public RelatedDataDialogModel(DataSetModel dataSet, DatabaseConnectionBase connection)
        {
            _dataSet = dataSet;
            _connection = connection;
            // Stop is enabled only while a load runs and LoadMissing only while none runs, so
            // these commands never start two loads at once.
            StopLoadingCommand = new RelayCommand(p => StopLoading(), p => IsLoading);
            LoadMissingCommand = new RelayCommand(p => LoadMissing(), p => !IsLoading);
            SaveToLocalDbCommand = new RelayCommand(p => SaveToLocalDb());
            // The duplicator step starts with no source and gets the temporary database file from
            // InitializeLocalDb once that file is filled.
            DuplicatorModel = new DataDuplicatorStep(null);
        }

        void SaveToLocalDb()
        {
            // If no target is chosen, nothing is copied and the dialog stays open.
            var localdb = LocalDbViewModel.ChooseLocalDbTarget();
            if (localdb == null) return;
            localdb.AddDataFromDataSet(_dataSet);
            CloseWindow();
        }

        public void CloseWindow()
        {
            // Closing is requested by message, and the receiver identifies the window through the
            // Model reference.
            Messenger.Default.Send(new CloseRelatedDataDialogModel { Model = this });
        }

        LocalDbViewModel _localDb;
        public LocalDbViewModel LocalDb
        {
            get { return _localDb; }
            set
            {
                _localDb = value;
                NotifyChanged("LocalDb");
            }
        }

        
        /// <summary>
        /// Path and handle of the temporary local copy; both are set only when InitializeLocalDb
        /// finishes and is still current, and CloseDatabase clears them.
        /// </summary>
        string _tmpFile;
        SqliteLocalDatabase _locdb;

        public int CurrentTabIndex
        {
            get { return _currentTabIndex; }
            set
            {
                _currentTabIndex = value;
                NotifyChanged("CurrentTabIndex");
                // Any tab past the first needs the local copy; checking _localDb for null builds
                // it once rather than on every tab change, and CloseDatabase resets it so the next
                // visit rebuilds it.
                if (value >= 1 && _localDb == null)
                {
                    InitializeLocalDb();
                }
            }
        }

        async void InitializeLocalDb()
        {
            string tmpFile = Path.GetTempFileName();
            var locdb = new SqliteLocalDatabase(tmpFile);
            var localDb = new LocalDbViewModel(locdb);
            // LocalDb is published before filling, so bindings see the new view model while data
            // is still being added.
            LocalDb = localDb;
            await localDb.AddDataFromDataSet(_dataSet);
            // While the await ran, CloseDatabase or another call may have replaced _localDb; that
            // makes this copy stale, so its database is disposed and its temp file deleted instead
            // of being kept.
            if (_localDb != localDb)
            {
                locdb.Dispose();
                File.Delete(tmpFile);
                return;
            }
            _tmpFile = tmpFile;
            _locdb = locdb;
            // The duplicator reads the same temp file that the local database just filled.
            DuplicatorModel.LoadFromLocalFixedDatabase(tmpFile);
        }

        bool _missingExpanded = true;
        public bool MissingExpanded
        {
            get { return _missingExpanded; }
            set
            {
                _missingExpanded = value;
                NotifyChanged("MissingExpanded");
            }
        }
        bool _availableExpanded = true;
        public bool AvailableExpanded
        {
            get { return _availableExpanded; }
            set
            {
                _availableExpanded = value;
                NotifyChanged("AvailableExpanded");
            }
        }

        void LoadMissing()
        {
            // Marks every missing row on the clone, then goes through the shared LoadData path.
            LoadData(x => x.LoadAllMissing());
        }

        public bool IsLoading
        {
            // True from the moment LoadData assigns the clone until LoadData completes or
            // StopLoading clears it.
            get { return _loadingDs != null; }
        }

        void StopLoading()
        {
            if (_loadingDs != null)
            {
                // The reference is dropped immediately, so the pending LoadData later finds
                // _loadingDs != newDs, discards its result and leaves IsLoading as StopLoading set
                // it.
                _loadingDs.StopLoading();
                _loadingDs = null;
                NotifyChanged("IsLoading");
            }
        }

        public List<RelateDataTableModel> Tables
        {
            get
            {
                // The list is rebuilt on every read, so RedisplayAll's notifications make bindings
                // fetch fresh row models; tables with no rows are dropped and the rest sorted by
                // name, e.g. classes A with 3 rows and B with 0 yield only A.
                return _dataSet.Classes.Values.Select(x => new RelateDataTableModel(x, this)).Where(x => x.Rows > 0).OrderBy(x => x.Name).ToList();
            }
        }

        public List<RelateDataMissingTableModel> MissingTables
        {
            get
            {
                // Same shape as Tables, but Rows here is the count of missing keys, so only tables
                // with unresolved keys are listed.
                return _dataSet.Classes.Values.Select(x => new RelateDataMissingTableModel(x, this)).Where(x => x.Rows > 0).OrderBy(x => x.Name).ToList();
            }
        }

        public List<RelateDataReferencedTableModel> ReferencedTables
        {
            get
            {
                return _dataSet.GetAvailableReferences().Select(x => new RelateDataReferencedTableModel(x, this)).OrderBy(x => x.RefTable).ToList();
            }
        }

        public void RedisplayAll()
        {
            NotifyChanged("Tables");
            NotifyChanged("MissingTables");
            NotifyChanged("ReferencedTables");
            // IsLoading is raised too, so controls bound to it refresh along with the lists.
            NotifyChanged("IsLoading");
        }

        public async void LoadData(Action<DataSetModel> markFunc)
        {
            // A request made while a load is running is ignored.
            if (_loadingDs != null) return;
            // Returning to the first tab (0 does not trigger InitializeLocalDb) and closing the
            // local copy, because that copy mirrors the data set about to be replaced.
            CurrentTabIndex = 0;
            CloseDatabase();
            // The load works on a clone, so the displayed _dataSet stays intact if the load is
            // stopped or throws.
            DataSetModel newDs = _dataSet.CloneData();
            try
            {
                _loadingDs = newDs;
                if (markFunc != null)
                    markFunc(newDs);
                NotifyChanged("IsLoading");
                // Only the database fetch runs on the worker; the code after the await updates
                // view-model state.
                await Task.Run(() =>
                {
                    DoLoadData(newDs);
                });
                // Only StopLoading can clear _loadingDs during the await, so a mismatch means the
                // user stopped and the result is thrown away.
                if (_loadingDs == newDs)
                {
                    _dataSet = newDs;
                    RedisplayAll();
                }
            }
            finally
            {
                // Also runs when the fetch throws, so the dialog does not stay in loading state;
                // the exception itself is not caught here.
                if (_loadingDs == newDs)
                {
                    _loadingDs = null;
                    NotifyChanged("IsLoading");
                }
            }
            // Makes WPF re-query CanExecute so the load and unload buttons re-enable; reached only
            // when no exception was thrown.
            CommandManager.InvalidateRequerySuggested();
        }

        void DoLoadData(DataSetModel newDs)
        {
            // Each load opens its own connection, which is disposed when the fetch ends.
            using (DbConnection conn = _connection.OpenConnection())
            {
                newDs.LoadMarkedData(conn);
            }
        }

        public void CloseDatabase()
        {
            // Each part is checked before it is released, so a call with nothing open only clears
            // _localDb; clearing it also makes a still-running InitializeLocalDb discard its copy.
            if (_locdb != null)
            {
                _locdb.Dispose();
                _locdb = null;
            }
            _localDb = null;
            if (_tmpFile != null)
            {
                File.Delete(_tmpFile);
                _tmpFile = null;
            }
        }


        public void Dispose()
        {
            CloseDatabase();
            StopLoading();
        }
    }

    /// <summary>
    /// One entry in the loaded-tables list, wrapping a data-set class with open and unload actions.
    /// </summary>
    public class RelateDataTableModel : ViewModelBase
    {
        DataSetClass _cls;
        RelatedDataDialogModel _dialog;
        public ICommand UnloadCommand { get; private set; }

        public ICommand OpenCommand { get; private set; }


        public RelateDataTableModel(DataSetClass cls, RelatedDataDialogModel dialog)
        {
            _cls = cls;
            _dialog = dialog;
            UnloadCommand = new RelayCommand(p => Unload(), p => !_dialog.IsLoading);
            OpenCommand = new RelayCommand(p => Open());
        }

        void Open()
        {
            // Opens the table's data filtered to the loaded rows: the first primary-key column is
            // matched against each row's SimplePkColIndex value, e.g. rows with keys 5 and 7 give
            // the text "5\n7", turned into an equals filter.
            var tinfo = DatabaseConnection.CurrentStructure.FindTable(_cls.TableName);
            var objModel = new AppObjects.TableAppObject(tinfo);
            var pkcol = new AppObjects.TableColumnAppObject (tinfo.PrimaryKey.Columns[0].RefColumn);
            var tabfilter = new Dictionary<AppObjects.ColumnAppObject, string>();
            tabfilter[pkcol] = DbShell.Driver.Common.Utility.FilterParserTool.GetTrasformExpression(DbShell.Driver.Common.Utility.FilterLineTransformation.Equals,
                _cls.AllInstances.Select(x => x.Values[_cls.SimplePkColIndex].ToString()).CreateDelimitedText("\n"));
            objModel.OpenData(tabfilter);
            // When fewer than two tables still hold rows, the dialog closes after opening.
            if (_dialog.DataSet.Classes.Count(x => x.Value.AllInstances.Count > 0) < 2)
                _dialog.CloseWindow();
        }


        void Unload()
        {
            // Removing rows changes the data set, so the lists are re-read and the local copy is
            // closed so the next tab visit rebuilds it.
            _cls.RemoveAllRows();
            _dialog.RedisplayAll();
            _dialog.CloseDatabase();
        }

        public string Name
        {
            get { return _cls.TableName.Name; }
        }

        public int Rows
        {
            get { return _cls.AllInstances.Count; }
        }

    }

    /// <summary>
    /// One entry in the missing-tables list; its load marks only this table's missing keys.
    /// </summary>
    public class RelateDataMissingTableModel : ViewModelBase
    {
        DataSetClass _cls;
        RelatedDataDialogModel _dialog;
        public ICommand LoadCommand { get; private set; }

        public RelateDataMissingTableModel(DataSetClass cls, RelatedDataDialogModel dialog)
        {
            _cls = cls;
            _dialog = dialog;
            LoadCommand = new RelayCommand(p => Load(), p => !_dialog.IsLoading);
        }

        void Load()
        {
            _dialog.LoadData(x => x.LoadMissing(Name));
        }

        public NameWithSchema Name
        {
            get { return _cls.TableName; }
        }

        public int Rows
        {
            get { return _cls.GetMissingKeys().Count; }
        }
    }


    /// <summary>
    /// One entry in the available-references list; its load follows this single reference
    /// definition.
    /// </summary>
    public class RelateDataReferencedTableModel : ViewModelBase
    {
        LoadReferencesDefinition _def;
        RelatedDataDialogModel _dialog;
        public ICommand LoadCommand { get; private set; }

        public RelateDataReferencedTableModel(LoadReferencesDefinition def, RelatedDataDialogModel dialog)
        {
            _def = def;
            _dialog = dialog;
            LoadCommand = new RelayCommand(p => Load(), p => !_dialog.IsLoading);
        }

        void Load()
        {
            _dialog.LoadData(x => x.LoadReference(_def));
        }
        public NameWithSchema BaseTable
        {
            get { return _def.Table; }
        }

        public NameWithSchema RefTable
        {
            get { return _def.RefTable; }
        }

        public string Column
        {
            get { return _def.Column; }
        }

        public string DisplayText
        {
            get
            {
                // Shape is "BaseTable (Column from RefTable)", using each name's own string form.
                return string.Format("{0} ({1} from {2})", BaseTable, Column, RefTable);
            }
        }
    }

}
