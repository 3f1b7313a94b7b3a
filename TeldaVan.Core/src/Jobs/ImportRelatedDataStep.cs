/*
 * Defines a job step that copies related data from a local SQLite file into the target database
 * chosen in DatabaseModel. Setting SelectedLocalDatabase or calling LoadFromLocalFixedDatabase
 * sets the file path and rebuilds the table list from an analysis of the file. Settings for tables
 * with the same name are carried over. CreateBatch turns the checked tables into a DbShell batch:
 * a module load, a DataSet, a LoadTable per table (plus a Lookup in lookup mode), a Prepare, and
 * then a final command. For a job run that final command is Import; GenerateSql uses WriteSql
 * instead and opens the script in a new SQL window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Xml;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;
using TeldaVan.Core.LocalDb;
using TeldaVan.Core.Project;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ContentModels;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;
using DbShell.DataSet;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.AbstractDb;
using System.Data.Common;
using DbShell.Driver.Sqlite;

namespace TeldaVan.Core.Jobs
{
    /// <summary>
    /// Holds the import settings of one table. The parameterless constructor serves XML loading,
    /// where _table stays null, Name comes from LoadedName and Columns is empty.
    /// </summary>
    public class ImportRelatedDataStepTable : ViewModelBase
    {
        public string LoadedName;
        private bool _isChecked = true;
        private EntityImportMode _mode;
        private string _lookupColumn;
        private TableInfo _table;

        public ImportRelatedDataStepTable()
        {
        }

        public ImportRelatedDataStepTable(TableInfo table)
        {
            _table = table;
            // The lookup column defaults to the first column; a table without columns leaves it
            // null.
            if (_table.Columns.Any())
                LookupColumn = _table.Columns.First().Name;
        }

        [XmlElem]
        public string Name
        {
            get { return LoadedName ?? _table.Name; }
            set { LoadedName = value; }
        }

        [XmlElem]
        public bool IsChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; NotifyChanged("IsChecked"); }
        }

        [XmlElem]
        public EntityImportMode Mode
        {
            get { return _mode; }
            set { _mode = value; NotifyChanged("Mode"); }
        }

        [XmlElem]
        public string LookupColumn
        {
            get { return _lookupColumn; }
            set { _lookupColumn = value; NotifyChanged("LookupColumn"); }
        }

        public List<string> Columns
        {
            get
            {
                if (_table == null)
                    return new List<string>();
                // A new list is built on every get.
                return _table.Columns.Select(x => x.Name).ToList();
            }
        }
    }

    public class ImportRelatedDataStep : JobStep
    {
        public ImportRelatedDataStep(JobViewModel job)
            : base(job)
        {
            DatabaseModel = new DatabaseChooserModel();
            DatabaseModel.DatabaseChanged += DatabaseModel_DatabaseChanged;

            Tables = new List<ImportRelatedDataStepTable>();

            // The command can't run while _isGenerating is set, so a second generation doesn't
            // start while one is in progress.
            GenerateSqlCommand = new RelayCommand(x => GenerateSql(), x => !_isGenerating);
        }

        public ICommand GenerateSqlCommand { get; private set; }

        string _selectedLocalDatabase;
        List<ImportRelatedDataStepTable> _tables;
        string _dbPath;
        bool _isGenerating;

        [XmlElem]
        public string SelectedLocalDatabase
        {
            get { return _selectedLocalDatabase; }
            set
            {
                _selectedLocalDatabase = value;
                Job.Modify();
                NotifyChanged("SelectedLocalDatabase");

                // Every assignment, including one made while loading from XML, marks the job as
                // modified, recomputes the path and starts a table reload.
                _dbPath = LocalDbTablespace.GetDbPath(SelectedLocalDatabase);
                ReloadTables();
            }
        }

        [XmlSubElem("Database")]
        public DatabaseChooserModel DatabaseModel { get; private set; }

        [XmlCollection(typeof(ImportRelatedDataStepTable))]
        public List<ImportRelatedDataStepTable> Tables
        {
            get { return _tables; }
            set
            {
                _tables = value;
                NotifyChanged("Tables");
            }
        }

        public List<string> LocalDatabases
        {
            get
            {
                return DatabaseProject.Instance.GetItems<LocalDbProjectItem>().Select(x => Path.GetFileNameWithoutExtension(x.Name)).ToList();
            }
        }

        public bool IsLocalDbSelectorVisible
        {
            // The local database selector is shown only when the step belongs to a job.
            get { return Job != null; }
        }

        public void LoadFromLocalFixedDatabase(string file)
        {
            _dbPath = file;
            ReloadTables();
        }

		/// <summary>
		/// This method is async void, so callers can't await it. An empty path clears the list at
		/// once; otherwise the analysis runs off the calling thread and the list is replaced once
		/// it finishes.
		/// </summary>
		async void ReloadTables()
		{
			if (String.IsNullOrEmpty(_dbPath))
			{
				Tables = new List<ImportRelatedDataStepTable>();
				return;
			}
			SqliteLocalDatabase locdb = new SqliteLocalDatabase(_dbPath);
			await locdb.RequestAnalysis(false);

			var newTables = new List<ImportRelatedDataStepTable>();
			foreach (TableInfo table in locdb.Structure.Tables)
			{
				// Carries over the checked state and mode of a table with the same name, so
				// reloading keeps the user's choices, including the chosen lookup column.
				ImportRelatedDataStepTable prev = Tables.FirstOrDefault(x => x.Name == table.Name);
				ImportRelatedDataStepTable tabmodel = new ImportRelatedDataStepTable(table);
				newTables.Add(tabmodel);                

				if (prev != null)
				{
					tabmodel.IsChecked = prev.IsChecked;
					tabmodel.Mode = prev.Mode;
					// The previous lookup column is kept only if the new table still has it;
					// otherwise the constructor's first-column default stays.
					if (tabmodel.Columns.Contains(prev.LookupColumn))
						tabmodel.LookupColumn = prev.LookupColumn;
				}
			}
			// A single assignment sends one change notification; tables that are no longer in the
			// file are dropped along with their settings.
			Tables = newTables;
		}

        void DatabaseModel_DatabaseChanged()
        {
            if (Job != null) Job.Modify();
        }

        private Batch CreateBatch(IRunnable importCommand)
        {
            Batch batch = new Batch();
            // The target of the batch is the database chosen in DatabaseModel; the SQLite file is
            // only a source.
            batch.Connection = DatabaseModel.GetDbShellConnection();

            batch.Commands.Add(new LoadModule() { File = "DbShell.DataSet.dll" });
            batch.Commands.Add(new DbShell.DataSet.DataSet() { KeepUndefinedReferences = true });

			foreach (ImportRelatedDataStepTable tab in Tables)
			{
				if (!tab.IsChecked)
					continue;

				// The source table and the target table share the same name, and the source is
				// read from the file at _dbPath.
				batch.Commands.Add(new LoadTable() { Table = tab.Name, Source = new Table() { Connection = SqliteLocalDatabase.GetProviderString(_dbPath), Name = tab.Name } });
				if (tab.Mode == EntityImportMode.Lookup)
				{
					// The Lookup follows its own LoadTable directly and uses that table's
					// LookupColumn.
					batch.Commands.Add(new Lookup() { Table = tab.Name, Column = tab.LookupColumn });
				}
			}

            // Prepare comes after all tables are loaded and before the final import or write
            // command.
            batch.Commands.Add(new Prepare());
            batch.Commands.Add(importCommand);
            return batch;
        }

        public override IRunnable GenerateDbShell(JobErrorList errors, bool generateUsageStats)
        {
            Batch batch = CreateBatch(new Import());
            if (generateUsageStats)
            {
                // Both counts include unchecked tables. For example, 5 tables, one of them
                // unchecked, with 2 in lookup mode give TableCount 5 and LookupCount 2.
                UsageStats.Add("DuplicatorStep").Set("TableCount", Tables.Count).Set("LookupCount", Tables.Where(x => x.Mode == EntityImportMode.Lookup).Count());
            }
            return batch;
        }

		async void GenerateSql()
		{
			// The outer finally clears the flag even when batch creation, the run or reading the
			// file throws.
			_isGenerating = true;
			try
			{
				// The script is written to a temporary file, read back into a new SQL window, and
				// the file is then deleted, also when Run throws.
				string tmpfile = Path.GetTempFileName();
				Batch batch = CreateBatch(new WriteSql()
				{
					File = tmpfile
				});

				IShellContext context = TeldaVanScripting.CreateShellContext();

				string text;
				try
				{
					// The batch runs on a worker thread, and the file is read only after the run
					// has completed.
					await Task.Run(() => ((IRunnable)batch).Run(context));
					text = File.ReadAllText(tmpfile);
				}
				finally
				{
					File.Delete(tmpfile);
				}

				SqlViewModel vm = MainWindowModel.Instance.NewSqlWindow(text);
				vm.OnlyCurentPart = false;
				vm.UseTransactions = true;
			}
			finally
			{
				_isGenerating = false;
			}
		}

        public override string TypeName
        {
            get { return "ImportRelatedData"; }
        }

        public override string GetDefaultName()
        {
            return "Data duplicator";
        }

        public override string StepImage
        {
            get { return "/Images/copylink_small.png"; }
        }

        public override void SaveToXml(XmlElement xml)
        {
            // The base class state is written first, then the attributed properties of this step.
            base.SaveToXml(xml);
            XmlTool.SaveProperties(this, xml);
        }

        public override void LoadFromXml(XmlElement xml)
        {
            base.LoadFromXml(xml);
            XmlTool.LoadProperties(this, xml);
        }
    }
}
