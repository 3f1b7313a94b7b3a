/*
 * Copies rows from a SQLite database into a target database chosen through DatabaseChooserModel.
 * The SQLite source is either a project local database or a file picked on disk. Changing any of
 * the source selectors recomputes _dbPath and re-reads the SQLite structure in the background to
 * rebuild Tables, carrying over per-table settings by name. CreateBatch turns the checked tables
 * and their modes into one DbShell batch that loads the data into a data set, applies lookup
 * rules, prepares and then runs a final command. GenerateDbShell ends that batch with Import,
 * while GenerateSql ends it with WriteSql into a temp file and opens the script in a SQL window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TeldaVan.Core.Utility;
using System.Windows.Input;
using TeldaVan.Core.DialogModels;
using DbShell.Driver.Common.Utility;
using System.Xml;
using TeldaVan.Core.MainWindow;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.LocalDb;
using DbShell.Common;
using DbShell.Core;
using TeldaVan.Core.Project;
using DbShell.Core.Utility;
using System.IO;
using DbShell.Driver.Sqlite;
using DbShell.DataSet;
using TeldaVan.Core.Settings;

namespace TeldaVan.Core.Jobs
{
    public class DataDuplicatorStep : JobStep
    {
        public ICommand GenerateSqlCommand { get; private set; }
        public ICommand GenerateDbShellCommand { get; private set; }
        public ICommand BrowseSqliteFileCommand { get; private set; }

        /// <summary>
        /// Backing field for the project local database name, stored without extension as listed by
        /// LocalDatabases.
        /// </summary>
        string _selectedLocalDatabase;
        [XmlElem]
        public string SelectedLocalDatabase
        {
            get
            {
                return _selectedLocalDatabase;
            }
            set
            {
                // The setter marks the job modified, notifies the view, then recomputes the path,
                // which starts a table reload.
                _selectedLocalDatabase = value;
                Job.Modify();
                NotifyChanged("SelectedLocalDatabase");
                ChangedDbPath();
            }
        }

        /// <summary>
        /// Target database of the copy, saved as a "Database" sub element; its DatabaseChanged
        /// event marks the job modified.
        /// </summary>
        [XmlSubElem("Database")]
        public DatabaseChooserModel DatabaseModel { get; private set; }

        /// <summary>
        /// Path of the SQLite file that ReloadTables analyses and that CreateBatch loads from; set
        /// by ChangedDbPath or LoadFromLocalFixedDatabase.
        /// </summary>
        string _dbPath;

        void ChangedDbPath()
        {
            // For example, with IsProjectLocalDb false and SelectedSqliteFile "C:\data\a.db",
            // _dbPath becomes "C:\data\a.db" and the selected local database name is ignored.
            _dbPath = IsProjectLocalDb ? LocalDbTablespace.GetDbPath(SelectedLocalDatabase) : SelectedSqliteFile;
            ReloadTables();
        }
        public List<string> LocalDatabases
        {
            get
            {
                // Rebuilt on each read from the current project items, so an item named "shop.db"
                // appears as "shop".
                return DatabaseProject.Instance.GetItems<LocalDbProjectItem>().Select(x => Path.GetFileNameWithoutExtension(x.Name)).ToList();
            }
        }

        string _selectedSqliteFile;
        bool _isGenerating;
        /// <summary>
        /// Defaults to true, so a new step reads from a project local database until switched to a
        /// free file.
        /// </summary>
        bool _isProjectLocalDb=true;

        public DataDuplicatorStep(JobViewModel job)
            : base(job)
        {

            DatabaseModel = new DatabaseChooserModel();
            DatabaseModel.DatabaseChanged += DatabaseModel_DatabaseChanged;


            // Starts empty so the first ReloadTables has a list to match old settings against.
            Tables = new List<DataDuplicatorStepTable>();
            // The can-execute check reads _isGenerating, so this command is disabled while
            // GenerateSql runs.
            GenerateSqlCommand = new RelayCommand(p => GenerateSql(), p => !_isGenerating);
            GenerateDbShellCommand = new RelayCommand(p => GenerateDbShellCmd());
            BrowseSqliteFileCommand = new RelayCommand(p=>BrowseSqliteFile());
        }

        void BrowseSqliteFile()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();  
            // The filter matches any file name; assigning SelectedSqliteFile afterwards starts a
            // table reload.
            dlg.Filter = "SQLite databases|*.*";
            dlg.FileName = SelectedSqliteFile??"";
            if (dlg.ShowDialog() == true)
                SelectedSqliteFile = dlg.FileName;
        }

        void GenerateDbShellCmd()
        {
            // Inside a job, the job's DbShell window is handed GenerateDbShell to call; without a
            // job the script is generated here with no error list and no usage stats, serialized
            // to XAML and opened in a new window, and a null result opens nothing.
            if (Job!=null)
            {
                Job.OpenDbShellWindow(GenerateDbShell);
            }
            else
            {
                var cmd = GenerateDbShell(null, false);
                if (cmd == null)
                    return;
                var xml = XamlSerializer.Serialize(cmd);
                MainWindowModel.Instance.NewDbShellWindow(xml);
            }
        }
        public bool IsLocalDbSelectorVisible
        {
            get
            {
                // True only when the step belongs to a job.
                return Job != null;
            }
        }
        [XmlElem]
        public bool IsProjectLocalDb
        {
            get
            {
                return _isProjectLocalDb;
            }
            set
            {
                // Switching the source kind recomputes the path, so the table list is rebuilt from
                // the other source.
                _isProjectLocalDb = value;
                NotifyChanged("IsProjectLocalDb");
                ChangedDbPath();
            }
        }
        [XmlElem]
        public string SelectedSqliteFile
        {
            get
            {
                return _selectedSqliteFile;
            }
            set
            {
                _selectedSqliteFile = value;
                NotifyChanged("SelectedSqliteFile");
                ChangedDbPath();
            }
        }

        // Declared after the database choice so that it loads after it: the reload that the choice
        // starts then finds the saved list and keeps each table's settings.
        List<DataDuplicatorStepTable> _tables;
        [XmlCollection(typeof(DataDuplicatorStepTable))]
        public List<DataDuplicatorStepTable> Tables
        {
            get
            {
                return _tables;
            }
            set
            {
                _tables = value;
                NotifyChanged("Tables");
            }
        }

        /// <summary>
        /// Sets the path directly, leaving the selectors untouched; a later change of any selector
        /// recomputes _dbPath and replaces this file.
        /// </summary>
        public void LoadFromLocalFixedDatabase(string file)
        {

            _dbPath = file;
            ReloadTables();
        }
        /// <summary>
        /// Runs as async void, so callers return before the tables are filled. Tables keeps the
        /// previous list until the final assignment, which is what lets each new table look up its
        /// earlier settings; if several reloads overlap, whichever finishes last sets Tables.
        /// </summary>
        async void ReloadTables()
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                // A null or empty path clears the list without opening any database.
                Tables = new List<DataDuplicatorStepTable>();
                return;
            }
            SqliteLocalDatabase locdb = new SqliteLocalDatabase(_dbPath);

            // The structure is read only after this analysis has completed.
            await locdb.RequestAnalysis(false);


            var tables = new List<DataDuplicatorStepTable>();
            foreach (var table in locdb.Structure.Tables)
            {
                // Tables are matched by name so the check state, mode and lookup column survive a
                // reload; a lookup column the table no longer has resets to the first column.
                var oldtable = Tables.FirstOrDefault(x => x.Name == table.Name);


                // A fresh wrapper starts checked, with the first column as lookup column.
                var t = new DataDuplicatorStepTable(table);
                tables.Add(t);
                if (oldtable != null)
                {
                    t.IsChecked = oldtable.IsChecked;
                    t.Mode = oldtable.Mode;
                    if (t.Columns.Contains(oldtable.LookupColumn))
                        t.LookupColumn = oldtable.LookupColumn;
                }
            }
            Tables = tables;
        }

        void DatabaseModel_DatabaseChanged()
        {
            // Only a step that belongs to a job marks anything modified.
            if (Job != null)
                Job.Modify();
        }

        /// <summary>
        /// The outer batch runs on the target connection: it loads the DataSet module, creates the
        /// data set, then runs a nested batch on the SQLite file that loads each checked table by
        /// name. Lookup and ConditionalInsert rules are added for every table in Tables with that
        /// mode, checked or not, followed by Prepare and the given command last. For example,
        /// tables A (checked, Lookup on "Code") and B (checked, neither mode) give LoadModule,
        /// DataSet, the nested batch with LoadTable A and LoadTable B, Lookup A.Code, Prepare, then
        /// the command.
        /// </summary>
        Batch CreateBatch(IRunnable importCommand)
        {
            var batch = new Batch()
            {
                Connection = DatabaseModel.GetDbShellConnection(),
                Commands =
                {  
                    new LoadModule(){ File="DbShell.DataSet.dll"},
                    new DbShell.DataSet.DataSet(){KeepUndefinedReferences=true},
                }
            };

            var loadBatch = new Batch
            {
                Connection = SqliteLocalDatabase.GetProviderString(_dbPath),
            };
            batch.Commands.Add(loadBatch);

            foreach (var t in Tables)
            {
                if (t.IsChecked)
                {
                    loadBatch.Commands.Add(new DbShell.DataSet.LoadTable() { Table = t.Name, Source = new Table() { Name=t.Name} });
                }
            }
            foreach (var t in Tables)
            {
                if (t.Mode == EntityImportMode.Lookup)
                    batch.Commands.Add(new DbShell.DataSet.Lookup() { Table = t.Name, Column = t.LookupColumn });
                if (t.Mode == EntityImportMode.ConditionalInsert)
                    batch.Commands.Add(new DbShell.DataSet.ConditionalInsert() { Table = t.Name, Column = t.LookupColumn });
            }
            batch.Commands.Add(new Prepare());
            batch.Commands.Add(importCommand);
            return batch;
        }

        public override IRunnable GenerateDbShell(JobErrorList errors, bool generateUsageStats)
        {
            var batch = CreateBatch(new Import());
            if (generateUsageStats)
            {
                // TableCount counts every table, including unchecked ones, and LookupCount only
                // those in Lookup mode.
                UsageStats.Add("DataDuplicatorStep")
                    .Set("TableCount", Tables.Count)
                    .Set("LookupCount", Tables.Where(x=>x.Mode == EntityImportMode.Lookup).Count());
            }
            return batch;
        }


        /// <summary>
        /// Runs as async void: the flag is set, the batch is run on a thread pool thread with a
        /// fresh shell context, and the script written to the temp file is read back and opened in
        /// a new SQL window.
        /// </summary>
        async void GenerateSql()
        {
            _isGenerating = true;
            try
            {
                var tmpfile = System.IO.Path.GetTempFileName();
                
                var batch = CreateBatch(new WriteSql() { File=tmpfile});
                
                var context = TeldaVanScripting.CreateShellContext();
                string res;
                // The temp file is deleted also when the batch throws, and the flag is reset.
                try
                {
                    await Task.Run(() => batch.Run(context));
                    res = File.ReadAllText(tmpfile);
                }
                finally
                {
                    File.Delete(tmpfile);
                }

                var wnd = MainWindow.MainWindowModel.Instance.NewSqlWindow(res, null, false, null);
                wnd.OnlyCurentPart = false;
                wnd.UseTransactions = true;
            }
            finally
            {
                // Reset in finally so the command is enabled again even when generation throws.
                _isGenerating = false;
            }
        }

        public override string TypeName
        {
            get
            {
                return "DataDuplicator";
            }
        }

        public override string GetDefaultName()
        {
            return "Data duplicator";
        }

        public override string StepImage
        {
            get { return "/Images/copylink_small.png"; }
        }

        public override void SaveToXml(System.Xml.XmlElement xml)
        {
            base.SaveToXml(xml);
            XmlTool.SaveProperties(this, xml);
        }

        public override void LoadFromXml(System.Xml.XmlElement xml)
        {
            base.LoadFromXml(xml);
            // Loading sets the source selectors through their setters, and each of them starts a
            // table reload.
            XmlTool.LoadProperties(this, xml);
        }
    }

    /// <summary>
    /// Per-table settings of the duplicator: whether the table is copied, its import mode and the
    /// column used for lookups.
    /// </summary>
    public class DataDuplicatorStepTable : ViewModelBase
    {
        TableInfo _table;
        EntityImportMode _mode;
        string _lookupColumn;
        /// <summary>
        /// When non-null, overrides the name of the wrapped table; set through Name, for example
        /// when settings are loaded from XML.
        /// </summary>
        public string LoadedName;

        /// <summary>
        /// Used when no TableInfo exists; _table stays null, so Name depends on LoadedName and
        /// Columns is empty.
        /// </summary>
        public DataDuplicatorStepTable()
        {

        }

        public DataDuplicatorStepTable(TableInfo table)
        {
            _table = table;

            if (_table.Columns.Any())
            {
                // A table without columns keeps a null lookup column.
                LookupColumn = _table.Columns.First().Name;
            }
        }

        [XmlElem]
        public string Name
        {
            get { 
                // Prefers LoadedName, falling back to the wrapped table's name.
                return LoadedName ?? _table.Name;
            }
            set { 
                LoadedName = value;
            }
        }

        /// <summary>
        /// True by default, so newly found tables are included in the copy.
        /// </summary>
        bool _isChecked = true;
        [XmlElem]
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                NotifyChanged("IsChecked");
            }
        }

        [XmlElem]
        public EntityImportMode Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
                NotifyChanged("Mode");
                // LookupColumnVisible depends on Mode, so its change is raised here too.
                NotifyChanged("LookupColumnVisible");
            }
        }
        [XmlElem]
        public string LookupColumn
        {
            get
            {
                return _lookupColumn;
            }
            set
            {
                _lookupColumn = value;
                NotifyChanged("LookupColumn");
            }
        }
        public bool LookupColumnVisible
        {
            get
            {
                // True for the two modes for which CreateBatch passes LookupColumn.
                return Mode == EntityImportMode.ConditionalInsert || Mode == EntityImportMode.Lookup;
            }
        }
        /// <summary>
        /// Builds a new list on each read; ReloadTables uses it to check that a saved lookup column
        /// still exists.
        /// </summary>
        public System.Collections.Generic.List<string> Columns
        {
            get
            {
                if (_table == null)
                    return new System.Collections.Generic.List<string>();
                return _table.Columns.Select(x => x.Name).ToList();
            }
        }
    }

    
}
