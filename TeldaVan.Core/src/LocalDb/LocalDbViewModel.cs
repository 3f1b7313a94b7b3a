using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DbShell.Common;
using DbShell.Core.Runtime;
using DbShell.DataSet.DataSetModels;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.ChangeSet;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.LocalDb
{
	/// <summary>
	/// Document over a local SQLite database (.locdb file): lists its tables, each with an editable
	/// grid, and imports data into it from data files, tabular sources and related-data sets.
	/// </summary>
	public class LocalDbViewModel : SqliteDbDocumentModelBase
	{
		LocalDbTableModel _currentTable;

		public ObservableCollection<LocalDbTableModel> Tables { get; private set; }
		public ICommand RefreshCommand { get; private set; }

		public LocalDbViewModel(LocalDbProjectItem projectItem)
			: this(new SqliteLocalDatabase(projectItem.FullPath))
		{
			_projectItem = projectItem;
		}

		/// <summary>
		/// Changes made in the table grids are saved into this database (see GetChangeSetConnection).
		/// </summary>
		public LocalDbViewModel(SqliteLocalDatabase db)
		{
			_locdb = db;
			Tables = new ObservableCollection<LocalDbTableModel>();
			IsPrimaryChangeSetClient = true;
			ChangeSetClient = new ChangeSetClientModel();
			RefreshCommand = new RelayCommand(async p => await RefreshStructure());
			RefreshStructureAsync();
		}

		/// <summary>
		/// Used when the open documents are restored; FileName then opens the database.
		/// </summary>
		public LocalDbViewModel()
			: this((SqliteLocalDatabase)null)
		{
		}

		async void RefreshStructureAsync()
		{
			await RefreshStructure();
		}

		/// <summary>
		/// The database file, kept with the open documents. A file that is gone (a temporary
		/// database deleted on close) is not restored.
		/// </summary>
		[XmlElem]
		public string FileName
		{
			get { return _locdb?.FileName; }
			set
			{
				if (!File.Exists(value))
					throw new FileNotFoundException("DBSH-00000 Local database not found", value);
				_locdb = new SqliteLocalDatabase(value);
				_projectItem = DatabaseProject.Instance.FindProjectItemByFile(value) as LocalDbProjectItem;
			}
		}

		public override void AfterDeserializeFromXml()
		{
			base.AfterDeserializeFromXml();
			RefreshStructureAsync();
		}

		public SqliteLocalDatabase LocalDb => _locdb;

		public LocalDbTableModel CurrentTable
		{
			get { return _currentTable; }
			set
			{
				_currentTable = value;
				NotifyChanged("CurrentTable");
				NotifyChanged("CurrentTableModel");
			}
		}

		public TableViewModel CurrentTableModel => CurrentTable?.TableModel;

		public bool IsWaiting => WaitMessageVisible;

		protected override void WaitMessageChanged()
		{
			NotifyChanged("IsWaiting");
		}

		public override string Image => "/Images/localdb_small.png";

		public override bool IsBusy => IsWaiting;

		public override DocumentConnectionMode ConnectionMode => DocumentConnectionMode.NoConnection;

		public string GenerateSql(Action<ISqlDumper> func)
		{
			return _locdb.GenerateScript(func);
		}

		protected override DatabaseConnectionBase GetChangeSetConnection()
		{
			return _locdb;
		}

		/// <summary>
		/// Analyses the file again and rebuilds the table list; the current table is kept by name.
		/// </summary>
		public async Task RefreshStructure()
		{
			if (_locdb == null)
				return;
			await _locdb.RequestAnalysis(true);
			var currentName = CurrentTable?.TableName;
			foreach (var table in Tables)
				table.Close();
			Tables.Clear();
			foreach (var table in _locdb.Structure.Tables.OrderBy(x => x.Name))
				Tables.Add(new LocalDbTableModel(_locdb, table, ChangeSetClient, this));
			CurrentTable = Tables.FirstOrDefault(x => x.TableName == currentName) ?? Tables.FirstOrDefault();
		}

		public override void ReloadDataWithUpdatedChangeSet()
		{
			base.ReloadDataWithUpdatedChangeSet();
			CurrentTableModel?.Redisplay();
		}

		public override void Close()
		{
			foreach (var table in Tables)
				table.Close();
			base.Close();
		}

		public override string GetContentKey(bool includeConnection)
		{
			if (_locdb?.FileName == null)
				return null;
			return CreateContentKey(false, "localdb", "file", _locdb.FileName);
		}

		/// <summary>
		/// Each source becomes a new table, named after names[i] (made unique), filled with all its rows.
		/// </summary>
		public async Task AddDataFromTabularSources(IList<ITabularDataSource> sources, IList<string> names)
		{
			await RunImport("Loading data...", () =>
			{
				var context = new ShellContext(null);
				for (int i = 0; i < sources.Count; i++)
				{
					var source = sources[i];
					var structure = source.GetRowFormat(context);
					if (structure != null)
						ImportTable(structure, names[i], () => source.CreateReader(context));
				}
			});
		}

		/// <summary>
		/// Imports CSV, DBF, Excel (every sheet), shape, CDL and XML files; the file name gives the table name.
		/// </summary>
		public async Task AddDataFromFiles(string[] files)
		{
			await RunImport("Loading files...", () =>
			{
				var context = new ShellContext(null);
				foreach (var file in files)
				{
					var name = Path.GetFileNameWithoutExtension(file);
					var sources = new List<KeyValuePair<string, ITabularDataSource>>();
					switch (Path.GetExtension(file).ToLowerInvariant())
					{
						case ".csv":
							var csv = new DbShell.Core.CsvFile { Name = file };
							csv.Delimiter = csv.DetectDelimiter(context);
							sources.Add(new KeyValuePair<string, ITabularDataSource>(name, csv));
							break;
						case ".dbf":
							sources.Add(new KeyValuePair<string, ITabularDataSource>(name, new DbShell.Dbf.DbfFile { Name = file }));
							break;
						case ".shp":
							sources.Add(new KeyValuePair<string, ITabularDataSource>(name, new DbShell.Spatial.ShpDataReader { Name = file }));
							break;
						case ".cdl":
							sources.Add(new KeyValuePair<string, ITabularDataSource>(name, new DbShell.Core.CdlFile { Name = file }));
							break;
						case ".xml":
							sources.Add(new KeyValuePair<string, ITabularDataSource>(name, new DbShell.Core.XmlReader { File = file, Instructions = DbShell.Core.XmlTableAnalyser.AnalyseFile(file, true) }));
							break;
						case ".xlsx":
							((IRunnable)new DbShell.Excel.Open { File = file, Name = file }).Run(context);
							foreach (var sheet in DbShell.Excel.ExcelModels.ExcelModel.OpenFile(file).GetSheetNames())
								sources.Add(new KeyValuePair<string, ITabularDataSource>(sheet, new DbShell.Excel.Sheet { Name = file, SheetName = sheet }));
							break;
						default:
							throw new Exception("DBSH-00000 File extension not associated with any data format:" + file);
					}
					foreach (var pair in sources)
					{
						var structure = pair.Value.GetRowFormat(context);
						if (structure != null)
							ImportTable(structure, pair.Key, () => pair.Value.CreateReader(context));
					}
				}
			});
		}

		/// <summary>
		/// Every class of the data set becomes a table holding the class's loaded instances.
		/// </summary>
		public async Task AddDataFromDataSet(DataSetModel dataSet)
		{
			await RunImport("Saving data...", () =>
			{
				foreach (var cls in dataSet.Classes.Values)
				{
					var structure = cls.Structure;
					var rows = cls.AllInstances.Select(x => (ICdlRecord)new ArrayDataRecord(structure, x.Values)).ToList();
					ImportTable(structure, cls.TableName.Name, () => new CdlRecordsReader(structure, rows));
				}
			});
		}

		async Task RunImport(string message, Action import)
		{
			SetWaitMessage(message);
			try
			{
				await Task.Run(import);
			}
			catch (Exception ex)
			{
				Injecting.Dialog.Error(ex.Message);
			}
			finally
			{
				ClearWaitMessage();
			}
			await RefreshStructure();
		}

		/// <summary>
		/// Creates the table in SQLite from the source structure without server-specific parts
		/// (foreign keys, indexes, checks, defaults, computed expressions), then bulk inserts the rows.
		/// </summary>
		void ImportTable(TableInfo structure, string name, Func<ICdlReader> createReader)
		{
			var table = structure.CloneTable(null);
			table.FullName = new NameWithSchema(GetUniqueTableName(name));
			table.ForeignKeys.Clear();
			table.Indexes.Clear();
			table.Checks.Clear();
			foreach (var col in table.Columns)
			{
				col.ComputedExpression = null;
				col.DefaultValue = null;
				col.DefaultConstraint = null;
			}
			using (var conn = _locdb.OpenConnection())
			{
				conn.ExecuteNonQuery(GenerateSql(dmp => dmp.CreateTable(table)));
				var insert = _locdb.DatabaseFactory.CreateBulkInserter();
				insert.Connection = conn;
				insert.DestinationTable = table;
				insert.Factory = _locdb.DatabaseFactory;
				using (var reader = createReader())
				{
					insert.Run(reader);
				}
			}
		}

		/// <summary>
		/// "Orders" becomes "Orders_2" (then "Orders_3"...) when the file already has such a table.
		/// </summary>
		string GetUniqueTableName(string name)
		{
			var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			using (var conn = _locdb.OpenConnection())
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "select name from sqlite_master where type in ('table', 'view')";
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
						existing.Add(reader.GetString(0));
				}
			}
			var res = name;
			for (int i = 2; existing.Contains(res); i++)
				res = name + "_" + i;
			return res;
		}

		/// <summary>
		/// Asks for a local database: the name of an open local-DB document, of a project local
		/// database, or a new name (a new .locdb is created). The chosen database is opened as a
		/// document and returned; null when cancelled.
		/// </summary>
		public static LocalDbViewModel ChooseLocalDbTarget()
		{
			var main = MainWindowModel.Instance;
			var project = DatabaseProject.Instance;
			var open = main.AllDocuments.OfType<LocalDbViewModel>().Where(x => x._projectItem != null).ToList();
			var items = project.GetItems<LocalDbProjectItem>();
			Func<LocalDbProjectItem, string> itemName = x => Path.GetFileNameWithoutExtension(x.Name);
			string defName = "LocalDb";
			for (int i = 2; items.Any(x => String.Compare(itemName(x), defName, true) == 0); i++)
				defName = "LocalDb" + i;

			var name = Injecting.Dialog.InputBoxWithCombo("Local database (choose existing or type new name)", items.Select(itemName).ToList(), defName);
			if (String.IsNullOrWhiteSpace(name))
				return null;
			name = name.Trim();

			var doc = open.FirstOrDefault(x => String.Compare(itemName((LocalDbProjectItem)x._projectItem), name, true) == 0);
			if (doc != null)
			{
				main.ActiveDocument = doc;
				return doc;
			}
			var item = items.FirstOrDefault(x => String.Compare(itemName(x), name, true) == 0);
			if (item == null)
			{
				item = new LocalDbProjectItem(project) { NameComponent = name };
				project.AddProjectItem(item);
				main.ReloadProjectItemLists<LocalDbProjectItem>();
			}
			var model = new LocalDbViewModel(item);
			_ = main.OpenDocumentModel(model);
			return model;
		}
	}
}
