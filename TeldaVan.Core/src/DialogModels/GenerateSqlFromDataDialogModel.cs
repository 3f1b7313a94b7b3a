/*
 * Builds a dialog view model that turns table rows into SQL Server script text, either from a grid
 * view model or from an ITabularDataSource. The user picks key columns, value columns, a command
 * type and, for a grid, which rows to use. Most of those changes call UpdatePreview, which
 * generates script for a limited number of rows on a worker thread into PreviewDocument.
 * GenerateSql writes an optional identity-insert wrapper, a prolog, one fragment per row and an
 * epilog through a dumper. The same output can go to a new SQL window or, through a background
 * process, to a file.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Utility;
using System.Data;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;
using System.IO;
using Microsoft.Win32;
using DbShell.Driver.SqlServer;
using DbShell.Driver.Common.Utility;
using DbShell.Common;
using TeldaVan.Core.MainWindow;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.DialogModels
{
    public class GenerateSqlFromDataDialogModel : ViewModelBase
    {
        /// <summary>
        /// False for any command type not listed, such as Delete and DeleteOther, which use only
        /// key columns.
        /// </summary>
        public bool ValueColumnsEnabled
        {
            get
            {
                return CommandType == GenerateSqlDataCommandType.Insert ||
                       CommandType == GenerateSqlDataCommandType.Update ||
                       CommandType == GenerateSqlDataCommandType.InsertIfNotExists ||
                       CommandType == GenerateSqlDataCommandType.Select ||
                       CommandType == GenerateSqlDataCommandType.InsertOrUpdate;
            }
        }

        public bool KeyColumnsEnabled
        {
            get { return CommandType != GenerateSqlDataCommandType.Insert; }
        }


        TableDataViewModelBase _gridModel;
        ITabularDataSource _dataSource;
        public ICommand RefreshPreviewCommand { get; private set; }
        public ICommand OpenSqlWindowCommand { get; private set; }
        public ICommand SaveToFileCommand { get; private set; }
        public ICommand AllColumnsCommand { get; private set; }
        public ICommand NoColumnsCommand { get; private set; }
        public ICommand KeyColumnsCommand { get; private set; }
        public ICommand NoKeyColumnsCommand { get; private set; }
        public ICommand SelectedColumnsCommand { get; private set; }
        public ICommand NoSelectedColumnsCommand { get; private set; }

        public TextDocument PreviewDocument { get; private set; } = new TextDocument();
        public List<GenerateSqlFromDataColumnModel> KeyColumns { get; private set; } = new List<GenerateSqlFromDataColumnModel>();
        public List<GenerateSqlFromDataColumnModel> ValueColumns { get; private set; } = new List<GenerateSqlFromDataColumnModel>();

        /// <summary>
        /// Shared by both public constructors. The column commands take "key" or "value" as their
        /// parameter; the two selection-based commands are enabled only when a grid model exists.
        /// </summary>
        private GenerateSqlFromDataDialogModel()
        {
            RefreshPreviewCommand = new RelayCommand(p => UpdatePreview());
            OpenSqlWindowCommand = new RelayCommand(p => OpenSqlWindow());
            SaveToFileCommand = new RelayCommand(p => SaveToFile());
            AllColumnsCommand = new RelayCommand(p => CheckColumns(p.ToString(), x => true));
            NoColumnsCommand = new RelayCommand(p => CheckColumns(p.ToString(), x => false));
            // Checks primary key columns only. With no primary key, Any on a null list gives null,
            // so every column is unchecked.
            KeyColumnsCommand = new RelayCommand(p => CheckColumns(p.ToString(), x => TargetTable.PrimaryKey?.Columns?.Any(y => y.Name == x.Name) == true));
            // The inverse of the key filter. With no primary key, All on a null list gives null,
            // which is not false, so every column is checked.
            NoKeyColumnsCommand = new RelayCommand(p => CheckColumns(p.ToString(), x => TargetTable.PrimaryKey?.Columns?.All(y => y.Name != x.Name) != false));
            SelectedColumnsCommand = new RelayCommand(p => CheckColumns(p.ToString(), x => _gridModel.Selection.Columns.Contains(x.Name)), p => _gridModel != null);
            NoSelectedColumnsCommand = new RelayCommand(p => CheckColumns(p.ToString(), x => !_gridModel.Selection.Columns.Contains(x.Name)), p => _gridModel != null);
        }

        /// <summary>
        /// Any value other than "key" selects ValueColumns. While the update flag is set,
        /// UpdatePreview calls only mark the preview as stale, so a whole batch of checkbox changes
        /// triggers at most one regeneration, in EndUpdate.
        /// </summary>
        private void CheckColumns(string cols, Func<GenerateSqlFromDataColumnModel, bool> isChecked)
        {
            var columns = cols == "key" ? KeyColumns : ValueColumns;
            try
            {
                BeginUpdate();
                foreach (var col in columns)
                {
                    col.IsSelected = isChecked(col);
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// The grid's columns are known at once, so the lists are filled synchronously. Key columns
        /// start as the primary key and value columns start as the columns selected in the grid.
        /// </summary>
        public GenerateSqlFromDataDialogModel(TableDataViewModelBase gridModel) : this()
        {
            _gridModel = gridModel;
            TargetTable = gridModel.Structure;
            foreach (var col in gridModel.DisplayColumns)
            {
                AddColumn(col);
            }

            KeyColumnsCommand.Execute("key");
            SelectedColumnsCommand.Execute("value");

            UpdatePreview();
        }

        /// <summary>
        /// Returns before the structure is loaded, because the async void initializer continues
        /// after its first await.
        /// </summary>
        public GenerateSqlFromDataDialogModel(ITabularDataSource dataSource) : this()
        {
            _dataSource = dataSource;
            InitializeColumnsFromDataSource();

        }

        /// <summary>
        /// Reads the row format on a worker thread with its own shell context. On failure it shows
        /// the error and closes the dialog without building any columns.
        /// </summary>
        private async void InitializeColumnsFromDataSource()
        {
            try
            {
                SetWaitMessage("Loading source structure...");
                await Task.Run(() =>
                {

                    using (var ctx = TeldaVanScripting.CreateShellContext())
                    {
                        TargetTable = _dataSource.GetRowFormat(ctx);
                    }
                });
            }
            catch (Exception ex)
            {
                Injecting.Dialog.ShowError(ex, false);
                CloseWindow();
                return;
            }
            finally
            {
                ClearWaitMessage();
            }


            // New list instances replace the old ones, so the NotifyChanged calls below are what
            // make bindings pick them up. Each column's ResultIndex is its position in
            // TargetTable.Columns.
            KeyColumns = new List<GenerateSqlFromDataColumnModel>();
            ValueColumns = new List<GenerateSqlFromDataColumnModel>();

            int index = 0;
            foreach (var col in TargetTable.Columns)
            {
                AddColumn(col, index);
                index++;
            }

            KeyColumnsCommand.Execute("key");
            // Here value columns default to all columns instead of the grid selection.
            AllColumnsCommand.Execute("value");

            UpdatePreview();
            NotifyChanged(nameof(KeyColumns));
            NotifyChanged(nameof(ValueColumns));

        }

        private void CloseWindow()
        {
            Messenger.Default.Send<Messages.CloseGenerateSqFromData>(new Messages.CloseGenerateSqFromData() { Model = this });
        }

        /// <summary>
        /// Generation happens in a background process that gets this model and the chosen file
        /// name. The dialog closes immediately, so that process works from the model's current
        /// column and command settings.
        /// </summary>
        private void SaveToFile()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "SQL files|*.sql";
            
            bool? result = saveFileDialog.ShowDialog();

            if (result == true)
            {
                GenerateSqlRunnable runnable = new GenerateSqlRunnable(this, saveFileDialog.FileName);
                MainWindowModel.Instance.RunProcess(runnable, "Generate SQL");
                CloseWindow();
            }

        }

        /// <summary>
        /// Generates the full script, not the preview, off the UI thread. The dialog closes only if
        /// generation and opening the window succeed; on an error it stays open.
        /// </summary>
        private async void OpenSqlWindow()
        {
            try
            {
                SetWaitMessage("Generating SQL...");
                var text = await GenerateSqlTask(false);
                MainWindowModel.Instance.NewSqlWindow(text, null, false, null, true, false);
                CloseWindow();
            }
            catch (Exception ex)
            {
                Injecting.Dialog.ShowError(ex, false);
            }
            finally
            {
                ClearWaitMessage();
            }

        }

        /// <summary>
        /// Each column gets two separate models, one in each list, so key and value selections stay
        /// independent.
        /// </summary>
        private void AddColumn(ColumnInfo column, int index)
        {

            KeyColumns.Add(new GenerateSqlFromDataColumnModel(this) { Name = column.Name, Info = column, ResultIndex = index });
            ValueColumns.Add(new GenerateSqlFromDataColumnModel(this) { Name = column.Name, Info = column, ResultIndex = index });
        }

        /// <summary>
        /// Skips grid columns that have no result index and columns whose path has more than one
        /// segment, so only direct columns of the result can be chosen.
        /// </summary>
        private void AddColumn(DisplayColumnModel column)
        {
            if (!column.Column.ResultIndex.HasValue)
                return;
            if (column.Column.ColumnPath.Count > 1)
                return;

            KeyColumns.Add(new GenerateSqlFromDataColumnModel(this) { Name = column.HeaderText, Info = column.Column?.TableColumn, ResultIndex = column.Column.ResultIndex.GetValueOrDefault() });
            ValueColumns.Add(new GenerateSqlFromDataColumnModel(this) { Name = column.HeaderText, Info = column.Column?.TableColumn, ResultIndex = column.Column.ResultIndex.GetValueOrDefault() });
        }

        public TableInfo TargetTable;

        GenerateSqlDataCommandType _commandType;

        /// <summary>
        /// Changing the command type updates the enabled flags and regenerates the preview.
        /// </summary>
        public GenerateSqlDataCommandType CommandType
        {
            get { return _commandType; }
            set
            {
                _commandType = value;
                NotifyChanged("CommandType");
                NotifyChanged(nameof(ValueColumnsEnabled));
                NotifyChanged(nameof(KeyColumnsEnabled));
                UpdatePreview();
            }
        }

        private int _maxRowsInPreview = 10;

        /// <summary>
        /// Changing this does not regenerate the preview by itself; RefreshPreviewCommand does
        /// that.
        /// </summary>
        public int MaxRowsInPreview
        {
            get { return _maxRowsInPreview; }
            set
            {
                _maxRowsInPreview = value;
                NotifyChanged(nameof(MaxRowsInPreview));
            }
        }

        /// <summary>
        /// With a data source, GetRows ignores RowsType, so the choice is offered only for a grid.
        /// </summary>
        public bool RowsTypeEnabled => _gridModel != null;

        GenerateSqlRowsType _rowsType;

        public GenerateSqlRowsType RowsType
        {
            get { return _rowsType; }
            set
            {
                _rowsType = value;
                NotifyChanged(nameof(RowsType));
                UpdatePreview();
            }
        }

        /// <summary>
        /// The update flag defers preview updates while it is set. The second field records that at
        /// least one update was requested meanwhile.
        /// </summary>
        bool _updating;
        bool _changedPreview;

        private void BeginUpdate()
        {
            _updating = true;
        }
        private void EndUpdate()
        {
            _updating = false;
            if (_changedPreview)
            {
                _changedPreview = false;
                UpdatePreview();
            }
        }

        /// <summary>
        /// Any exception is written into the preview text instead of being shown in a dialog, so a
        /// bad column choice shows up in the preview pane.
        /// </summary>
        public async void UpdatePreview()
        {
            if (_updating)
            {
                _changedPreview = true;
                return;
            }

            SetWaitMessage("Generating SQL...");
            try
            {

                var text = await GenerateSqlTask(true);
                PreviewDocument.Text = text;
            }
            catch (Exception ex)
            {
                PreviewDocument.Text = ex.ToString();
            }
            finally
            {
                ClearWaitMessage();
            }
        }

        /// <summary>
        /// Runs GenerateSql on the thread pool, writing to an in-memory StringWriter, and returns
        /// the whole script as one string.
        /// </summary>
        private Task<string> GenerateSqlTask(bool isPreview)
        {
            return Task.Run(() =>
            {
                var tw = new StringWriter();
                GenerateSql(tw, isPreview);
                return tw.ToString();
            });

        }

        /// <summary>
        /// The same reader object is yielded for every row, so each record must be read before the
        /// caller asks for the next one. The context and reader are disposed when enumeration ends,
        /// including when the caller breaks out early.
        /// </summary>
        private IEnumerable<ICdlRecord> GetRows(ITabularDataSource source)
        {
            using (var ctx = TeldaVanScripting.CreateShellContext())
            using (var reader = source.CreateReader(ctx))
            {
                while (reader.Read())
                {
                    yield return reader;
                }

            }

        }

        /// <summary>
        /// In preview mode, grid sources are limited to MaxRowsInPreview when they are created. The
        /// data source and SelectedRows branches pass no limit and rely on the break in GenerateSql
        /// instead.
        /// </summary>
        private IEnumerable<ICdlRecord> GetRows(bool isPreview)
        {
            if (_dataSource != null)
                return GetRows(_dataSource);

            switch (RowsType)
            {
                case GenerateSqlRowsType.AllRows:
                    return GetRows(_gridModel.GetTabularSource(true, isPreview ? (int?)MaxRowsInPreview : null));
                case GenerateSqlRowsType.FilteredRows:
                    return GetRows(_gridModel.GetTabularSource(false, isPreview ? (int?)MaxRowsInPreview : null));
                case GenerateSqlRowsType.SelectedRows:
                    return _gridModel.SelectedRows.Select(x => x.Row);
            }
            throw new Exception("DBSH-00000 Unexpected error");
        }

        /// <summary>
        /// The SQL Server dialect and dumper are always used. The order is identity insert on,
        /// prolog, records, epilog, identity insert off, so the wrapper encloses every generated
        /// statement.
        /// </summary>
        public void GenerateSql(TextWriter tw, bool isPreview)
        {

            var output = new SqlOutputStream(SqlServerDatabaseFactory.Instance.CreateDialect(), tw, new SqlFormatProperties());
            output.OverrideCommandDelimiter("");
            var dmp = SqlServerDatabaseFactory.Instance.CreateDumper(output, new SqlFormatProperties());

            // Identity insert is switched on only for insert-type commands that have a selected
            // value column marked AutoIncrement. For example, Insert with a selected Id identity
            // column wraps the script; Update with the same column does not.
            var allowIdentityInsert = (CommandType == GenerateSqlDataCommandType.Insert ||
                   CommandType == GenerateSqlDataCommandType.InsertOrUpdate ||
                   CommandType == GenerateSqlDataCommandType.InsertIfNotExists) &&
                ValueColumns.Any(x => x.IsSelected ? x.Info?.AutoIncrement == true : false);

            if (allowIdentityInsert)
            {
                dmp.AllowIdentityInsert(TargetTable.FullName, true);
            }


            WriteProlog(dmp);

            var rows = GetRows(isPreview);

            int rowcnt = 0;

            // The second argument is true from the second row on, which Select and DeleteOther use
            // to join conditions. With a preview limit of 10, the loop stops right after the tenth
            // record.
            foreach (var row in rows)
            {
                WriteRecord(dmp, row, rowcnt > 0);
                rowcnt++;
                if (isPreview && rowcnt >= MaxRowsInPreview)
                    break;
            }

            WriteEpilog(dmp);
            if (allowIdentityInsert)
            {
                dmp.AllowIdentityInsert(TargetTable.FullName, false);
            }
        }

        /// <summary>
        /// Only Select and DeleteOther write a prolog. Each starts a single statement that ends
        /// with a where clause and is then filled by one condition per row.
        /// </summary>
        private void WriteProlog(ISqlDumper dmp)
        {
            var valueCols = ValueColumns.Where(x => x.IsSelected).Select(x => x.Name).ToArray();

            switch (CommandType)
            {
                case GenerateSqlDataCommandType.DeleteOther:
                    dmp.Put("^delete ^from %f ^where&n&>", TargetTable.FullName);
                    break;
                case GenerateSqlDataCommandType.Select:
                    dmp.Put("^select&>%;i&<^&nfrom %f&n^where&n&>", valueCols, TargetTable.FullName);
                    break;
            }
        }

        /// <summary>
        /// Closes the single statement opened in the prolog. Per-row command types end their own
        /// statements in WriteRecord.
        /// </summary>
        private void WriteEpilog(ISqlDumper dmp)
        {
            switch (CommandType)
            {
                case GenerateSqlDataCommandType.DeleteOther:
                    dmp.EndCommand();
                    break;
                case GenerateSqlDataCommandType.Select:
                    dmp.EndCommand();
                    break;
            }
        }


        /// <summary>
        /// Joins one condition per key column with and. A null value produces an is-null test
        /// rather than an equality. For example, keys Id and Code with values 5 and null give an
        /// equality test for Id and an is-null test for Code. With no key columns nothing is
        /// written, not even the where keyword.
        /// </summary>
        private void WriteWhere(ISqlDumper dmp, string[] keyCols, object[] keyValues, bool putWhere = true)
        {
            if (keyCols.Any())
            {
                if (putWhere)
                    dmp.Put(" ^where");
                for (int i = 0; i < keyCols.Length; i++)
                {
                    if (i > 0)
                        dmp.Put(" ^and");
                    if (keyValues[i] == null)
                    {
                        dmp.Put(" %i ^is ^null", keyCols[i]);
                    }
                    else
                    {
                        dmp.Put(" %i=%v", keyCols[i], keyValues[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a complete insert statement with the column list and the value list in the same
        /// order.
        /// </summary>
        private void WriteInsert(ISqlDumper dmp, string[] valueCols, object[] valueValues)
        {
            dmp.Put("^insert ^into %f (%,i) ^values (%,v);&n", TargetTable.FullName, valueCols, valueValues);
        }

        /// <summary>
        /// Pairs valueCols[i] with valueValues[i]. The where clause comes from the key columns, so
        /// with no keys selected the update has no where clause.
        /// </summary>
        private void WriteUpdate(ISqlDumper dmp, string[] keyCols, object[] keyValues, string[] valueCols, object[] valueValues)
        {
            dmp.Put("^update %f ^set", TargetTable.FullName);
            for (int i = 0; i < valueCols.Length; i++)
            {
                if (i > 0)
                    dmp.Put(",");
                dmp.Put(" %i=%v", valueCols[i], valueValues[i]);
            }
            WriteWhere(dmp, keyCols, keyValues);
            dmp.Put(";&n");
        }

        /// <summary>
        /// Builds names and values in the same filtered order, so the index of a name always
        /// matches the index of its value. Values are read by each column's ResultIndex. The no-key
        /// arrays leave out value columns that are marked as keys, so an update does not set those
        /// columns.
        /// </summary>
        private void WriteRecord(ISqlDumper dmp, ICdlRecord row, bool wasRow)
        {
            var keyCols = KeyColumns.Where(x => x.IsSelected).Select(x => x.Name).ToArray();
            var valueCols = ValueColumns.Where(x => x.IsSelected).Select(x => x.Name).ToArray();
            var keyValues = KeyColumns.Where(x => x.IsSelected).Select(x => row.GetValue(x.ResultIndex)).ToArray();
            var valueValues = ValueColumns.Where(x => x.IsSelected).Select(x => row.GetValue(x.ResultIndex)).ToArray();
            var valueColsNoKeys = ValueColumns.Where(x => x.IsSelected && !x.IsKey).Select(x => x.Name).ToArray();
            var valueValuesNoKeys = ValueColumns.Where(x => x.IsSelected && !x.IsKey).Select(x => row.GetValue(x.ResultIndex)).ToArray();
            switch (CommandType)
            {
                case GenerateSqlDataCommandType.Insert:
                    WriteInsert(dmp, valueCols, valueValues);
                    dmp.EndCommand();
                    break;
                case GenerateSqlDataCommandType.Update:
                    WriteUpdate(dmp, keyCols, keyValues, valueCols, valueValues);
                    dmp.EndCommand();

                    break;
                case GenerateSqlDataCommandType.Delete:
                    dmp.Put("^delete ^from %f ", TargetTable.FullName);
                    WriteWhere(dmp, keyCols, keyValues);
                    dmp.Put(";&n");
                    dmp.EndCommand();

                    break;
                case GenerateSqlDataCommandType.InsertIfNotExists:
                    dmp.Put("^if (^not ^exists(^select * ^from %f ", TargetTable.FullName);
                    WriteWhere(dmp, keyCols, keyValues);
                    dmp.Put(")) ");
                    WriteInsert(dmp, valueCols, valueValues);
                    dmp.EndCommand();
                    break;
                // Emits an if-exists update followed by an else insert. The update uses only
                // non-key value columns, while the insert uses every selected value column.
                case GenerateSqlDataCommandType.InsertOrUpdate:
                    dmp.Put("^if (^^exists(^select * ^from %f ", TargetTable.FullName);
                    WriteWhere(dmp, keyCols, keyValues);
                    dmp.Put(")) ");
                    WriteUpdate(dmp, keyCols, keyValues, valueColsNoKeys, valueValuesNoKeys);
                    dmp.Put("^else ");
                    WriteInsert(dmp, valueCols, valueValues);
                    dmp.EndCommand();
                    break;
                // Adds a parenthesized condition for this row to the prolog's where clause, joined
                // to the previous row's condition by or.
                case GenerateSqlDataCommandType.Select:
                    if (wasRow)
                        dmp.Put("&n^or ");
                    dmp.Put("(");
                    WriteWhere(dmp, keyCols, keyValues, false);
                    dmp.Put(")");
                    break;
                // Adds a negated condition per row, joined by and, so the prolog's delete keeps
                // exactly the rows that were generated.
                case GenerateSqlDataCommandType.DeleteOther:
                    if (wasRow)
                        dmp.Put("&n^and ");
                    dmp.Put("^not (");
                    WriteWhere(dmp, keyCols, keyValues, false);
                    dmp.Put(")");
                    break;
            }
        }
    }
}
