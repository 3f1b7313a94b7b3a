/*
 * Wraps one table of a SQLite local database for editing: it builds a TableViewModel grid over it
 * and offers split, merge and transform commands. Each command fills a dialog model from the
 * table's columns and the grid selection, shows the dialog, and on accept runs the SQL work with
 * Task.Run while the owning LocalDbViewModel shows a wait message, then refreshes that owner's
 * structure. SQL text always comes from the owner's GenerateSql. Transform binds
 * fn_CalculateSomething to the connection so an UPDATE can pipe each cell through an external
 * program.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TeldaVan.Core.ChangeSet;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Sqlite;
using DbShell.Driver.SqlServer;
using SC = DbShell.Core;
using DriverUtility = DbShell.Driver.Common.Utility;
using DbShell.Core.Utility;
using System.Diagnostics;
using log4net;

namespace TeldaVan.Core.LocalDb
{
	public class LocalDbTableModel: ViewModelBase
	{
		/// <summary>
		/// The owner supplies SQL generation, wait messages, the whole database structure and the
		/// current table name used by the generated statements.
		/// </summary>
		SqliteLocalDatabase _db;
		TableInfo _table;
		LocalDbViewModel _locDbModel;

		public TableViewModel TableModel { get; set; }
		public string TableName { get { return _table.Name; } }
		/// <summary>
		/// The setter changes what TableName and the dialogs' column lists read, but does not touch
		/// TableModel.
		/// </summary>
		public TableInfo Structure
		{
			get
			{
				return _table;
			}
			set
			{
				_table = value;
			}
		}
		


		public LocalDbTableModel(SqliteLocalDatabase db, TableInfo table, ChangeSetClientModel changeSetClient, LocalDbViewModel locDbModel)
		{
			this._db = db;
			this._table = table;
			this._locDbModel = locDbModel;
			TableModel = new TableViewModel(table, db);
			TableModel.ConnectionModeOverride = DocumentConnectionMode.NoConnection;
			TableModel.ChangeSetClient = changeSetClient;

			SplitCommand = new RelayCommand(x => SplitData());
			MergeCommand = new RelayCommand(x => MergeData());
			TransformCommand = new RelayCommand(x => TransformData());
		}

		public ICommand SplitCommand { get; private set; }
		public ICommand MergeCommand { get; private set; }
		/// <summary>
		/// transforms cell data using custom function
		/// </summary>
		public ICommand TransformCommand { get; private set; }

		/// <summary>
		/// Key columns start unchecked, value columns start checked when selected in the grid, and
		/// every table of the local database is offered as a source; the finally block clears the
		/// wait message even if the merge or refresh throws.
		/// </summary>
		async void MergeData()
		{
			var model = new MergeDataFromOtherTablesDialogModel();
			model.KeyColumns = _table.Columns.Select(x => new CheckableItemModel { Name = x.Name, IsChecked = false }).ToList();
			model.ValueColumns = _table.Columns.Select(x => new CheckableItemModel { Name = x.Name, IsChecked = TableModel.Selection.Columns.Contains(x.Name) }).ToList();
			model.Tables = _locDbModel.LocalDb.Structure.Tables.Select(x => new CheckableItemModel { Name = x.Name }).ToList();

			if (Dialog.MergeDataDialog(model))
			{
				_locDbModel.SetWaitMessage("Merging data...");
				try
				{
					await Task.Run(() =>
						{
							DoMergeData(model);
						});
					await _locDbModel.RefreshStructure();
				}
				finally
				{
					_locDbModel.ClearWaitMessage();
				}
			}
		}
		
		void DoMergeData(MergeDataFromOtherTablesDialogModel model)
		{
			foreach (var table in model.Tables.Where(x => x.IsChecked))
			{
				using (var conn = _db.OpenConnection())
				{
					var tableStruct = _locDbModel.LocalDb.Structure.FindTableLike(table.Name);
					// A source table is skipped when it is not found or lacks any checked key
					// column.
					if (tableStruct == null || !model.KeyColumns.Where(x => x.IsChecked).All(x => tableStruct.FindColumn(x.Name) != null))
						continue;

					conn.ExecuteNonQuery(
						_locDbModel.GenerateSql(dmp =>
							{
								dmp.Put("^update %i ^set ", _locDbModel.CurrentTable.TableName);

								// One UPDATE per source table, each checked value column set from
								// a correlated subquery; e.g. value A, key K, source T, current C
								// gives: update C set A = (select A from T where C.K=T.K), with a
								// second key joined by ' and ' and a second value column added
								// after ','.
								bool first2 = false;
								foreach (var vc in model.ValueColumns.Where(x => x.IsChecked))
								{
									if (first2)
										dmp.Put(",");
									dmp.Put("%i = (", vc.Name);
									dmp.Put("^select %i ^from %i ^where ", vc.Name, table.Name);
									bool first = false;
									foreach (var kc in model.KeyColumns.Where(x => x.IsChecked))
									{
										if (first)
											dmp.Put(" ^and ");
										dmp.Put("%i.%i=%i.%i", _locDbModel.CurrentTable.TableName, kc.Name, table.Name, kc.Name);
										first = true;
									}
									dmp.Put(")");
									first2 = true;
								}
								dmp.EndCommand();
							})
						);
				}
			}
		}


		async void TransformData()
		{
			var model = new TransformCellDataDialogModel();
			model.AvailableColumns = _table.Columns.Select(x => x.Name).ToList();
			if (TableModel.Selection.Columns.Any())
				model.Column = TableModel.Selection.Columns.First();

			if (Dialog.TransformCellDataDialog(model))
			{
				_locDbModel.SetWaitMessage("Transforming data...");
				try
				{
					await Task.Run(() =>
					{
						DoTransformData(model);
					});
					await _locDbModel.RefreshStructure();
				}
				finally
				{
					_locDbModel.ClearWaitMessage();
				}
			}
		}

		/// <summary>
		/// The function is bound to this connection only, under the name in its SQLiteFunction
		/// attribute and carrying the dialog model, then every row's chosen column is rewritten
		/// through it.
		/// </summary>
		void DoTransformData(TransformCellDataDialogModel model)
		{
			using (var conn = _db.OpenConnection())
			{
				var sqliteConn = (System.Data.SQLite.SQLiteConnection)conn;
				sqliteConn.BindFunction(
					(System.Data.SQLite.SQLiteFunctionAttribute)
					typeof(fn_CalculateSomething).GetCustomAttributes(typeof(System.Data.SQLite.SQLiteFunctionAttribute), false).First(),
					new fn_CalculateSomething(model));

				conn.ExecuteNonQuery(
					_locDbModel.GenerateSql(dmp =>
					{
						dmp.PutCmd("^update %i ^set %i = fn_CalculateSomething(%i)", _locDbModel.CurrentTable.TableName, model.Column, model.Column);
					}));
			}
		}

		async void SplitData()
		{
			var model = new SplitOrMergeDataDialogModel();
			model.AvailableColumns = _table.Columns.Select(x => x.Name).ToList();
			if (TableModel.Selection.Columns.Any())
				model.Column = TableModel.Selection.Columns.First();

			// Work starts only when the dialog is accepted and the model also reports itself
			// valid.
			if (Dialog.SplitDataDialog(model) && model.IsValid)
			{
				_locDbModel.SetWaitMessage("Splitting data...");
				try
				{
					await Task.Run(() =>
						{
							DoSplitData(model.ColumnIndex, model.Separator);
						});
					await _locDbModel.RefreshStructure();
				}
				finally
				{
					_locDbModel.ClearWaitMessage();
				}
			}
		}

		void DoSplitData(int columnIndex, string separator)
		{
			var insert = _db.DatabaseFactory.CreateBulkInserter();
			using (var conn = _db.OpenConnection())
			{
				// The new table takes the source's name plus _Splitted and is created with column
				// names only, so its columns have no declared type; source rows are read through
				// DbShell, passed through SplitDataReader with the column index and separator, and
				// bulk inserted on the same connection.
				var newTable = _table.CloneTable(null);
				newTable.Name = newTable.Name + "_Splitted";
				conn.ExecuteNonQuery(
					_locDbModel.GenerateSql(dmp =>
					{
						dmp.PutCmd("^create ^table %i (%,i)", newTable.Name, newTable.Columns.Select(x => x.Name));
					}));

				insert.Connection = conn;
				insert.DestinationTable = newTable;
				insert.Factory = _db.DatabaseFactory;
				DbShell.Common.ITabularDataSource source = new DbShell.Core.Table { Name = TableName, Connection = _db.ProviderString };
				insert.Run(
					new SplitDataReader(
						source.CreateReader(new DbShell.Core.Runtime.ShellContext(null)),
						columnIndex,
						separator));
				
			}
		}

		public override string ToString()
		{
			return TableName;
		}

		public void Close()
		{
			TableModel.Close();
		}
	}


	/// <summary>
	/// Scalar one-argument SQLite function; an instance made without a model returns its argument
	/// unchanged.
	/// </summary>
	[System.Data.SQLite.SQLiteFunction(Name = "fn_CalculateSomething", Arguments = 1, FuncType = System.Data.SQLite.FunctionType.Scalar)]
	public class fn_CalculateSomething : System.Data.SQLite.SQLiteFunction
	{
		TransformCellDataDialogModel _model;

		public fn_CalculateSomething()
		{

		}

		public fn_CalculateSomething(TransformCellDataDialogModel model)
		{
			this._model = model;
		}

		public override object Invoke(object[] args)
		{
			if (_model == null)
				return args[0];
			// Null and DBNull cells stay null and start no process.
			if (args[0] == null || args[0] is DBNull)
				return null;
			try
			{
				// Starts the dialog's program once per cell, writes the cell text to standard
				// input and closes it so the program sees end of input, then returns all it
				// printed as the new value; if anything throws, the cell keeps its old value.
				var proc = new Process { StartInfo = { 
					FileName = _model.Program 
					,Arguments = _model.Arguments 
					,UseShellExecute = false
					, RedirectStandardInput = true
					, RedirectStandardOutput = true
					, CreateNoWindow = true
					, WindowStyle = ProcessWindowStyle.Hidden
				} };
				proc.Start();
				proc.StandardInput.Write(args[0].SafeToString() ?? "");
				proc.StandardInput.Close();
				return proc.StandardOutput.ReadToEnd();
			}
			catch (Exception)
			{
				return args[0];
			}
		}
	}

}
