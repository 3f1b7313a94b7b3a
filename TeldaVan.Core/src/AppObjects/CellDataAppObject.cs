using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Widgets;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetMiners;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using System.Data.Common;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;
using DbShell.Common;
using TeldaVan.Core.DetailsView;

namespace TeldaVan.Core.AppObjects
{
    /// <summary>
    /// The value option for cell viewer
    /// </summary>
    public class CellNameValueHolder
    {
        /// <summary>
        /// Name
        /// </summary>
        public string Name;
        /// <summary>
        /// Value
        /// </summary>
        public string Value;
    }

    /// <summary>
    /// AppObject for cell data
    /// </summary>
    public class CellDataAppObject : AppObject
    {
        /// <summary>
        /// One formatter per cell, reused by GetTextData, so its text reflects the most recent
        /// GetData call.
        /// </summary>
        private readonly CdlValueFormatter _formatter =
            new CdlValueFormatter(new DataFormatSettings());
        private CdlRowWrapper _row;
        private int _resultIndex;
        private int _displayIndex;
        private object _asyncValue;
        private bool _asyncLoaded;
        /// <summary>
        /// _pkValues and _userWidgetTable are computed together once by GetUserWidgetItem and stay
        /// null when no owning row key can be found.
        /// </summary>
        private string[] _pkValues;
        private NameWithSchema _userWidgetTable;
        /// <summary>
        /// Set after the first lookup attempt even when it fails, so a failed lookup is never
        /// retried.
        /// </summary>
        private bool _userWidgetTargetGot;

        /// <summary>
        /// Create a new instance
        /// </summary>
        /// <param name="row">Data row</param>
        /// <param name="resultIndex">Result index</param>
        /// <param name="displayIndex">Display index</param>
        public CellDataAppObject(CdlRowWrapper row, int resultIndex, int displayIndex)
        {
            _row = row;
            _resultIndex = resultIndex;
            _displayIndex = displayIndex;
            // An explicit cell data connection override wins over the model's database connection;
            // with no row or model the connection is null.
            Connection = (row?.Model?.CellDataConnectionOverride ?? (row?.Model?.DataConnection as DatabaseConnection)?.Item);
        }

        /// <summary>
        /// Get target storage - for the server cursor from result set of Oracle, MS SQL or Npgsql driver, the result is <see cref="TypeStorage.AsyncCursor"/>,
        /// otherwise the result of <see cref="CdlRecordBase.GetDefaultStorage"/>
        /// </summary>
        /// <returns></returns>
        public TypeStorage GetTargetType()
        {
            // Without a source row the sentinel 0xff is returned instead of a real storage type.
            if (_row.Row == null)
                return (TypeStorage)0xff;

            // Async columns are reported before asking the record, since the record cannot hold
            // that kind of value.
            if (ColumnIsAsync)
                return TypeStorage.AsyncCursor;

            return _row.Row.GetDefaultStorage(_resultIndex);
        }

        /// <summary>
        /// Test if cell is probably simple data, not complex (Xml, multiline string' require special data viewers)
        /// </summary>
        /// <returns></returns>
        public bool ContainsSingleTextLine()
        {
            if (_row.Row == null)
                return false;

            // Async values are not loaded in the row, so they are never treated as a single line.
            if (ColumnIsAsync)
                return false;

            var val = _row.Row[_resultIndex];
            if (val == null)
                return false;
            // Only "\n" counts as a line break; a string with a lone "\r" is still treated as
            // single-line.
            if (val is string)
                return !((string)val).Contains("\n");
            if (val.GetType().IsNumberType())
                return true;
            if (val is DateTime || val is DateTimeEx)
                return true;
            return false;
        }

        /// <summary>
        /// Primary key text from display, or <c>NULL</c> if primary key is not available. 
        /// </summary>
        public string PrimaryKeyText
        {
            get
            {
                if (_row.Row == null || _row.Model == null || _row.Model.Display == null)
                    return null;
                // A null result means the display has no primary key, so no key text is produced.
                var pk = _row.Model.Display.GetPrimaryKeyColumnIndexes();
                if (pk == null)
                    return null;
                // Key values are joined with ","; for a key of (5, "A") the text is "5,A".
                return
                    _row.Row.GetValuesByCols(pk)
                        .Select(c => c.SafeToString())
                        .CreateDelimitedText(",");
            }
        }

        /// <summary>
        /// List of name/values pairs. Value is already converted to string. 
        /// This function is potentially slow, it is a good idea to call this function in <see cref="System.Threading.Tasks.Task"/>.
        /// <see cref="SendTableDataAppObject.GetData"/>
        /// </summary>
        public List<CellNameValueHolder> LoadedData
        {
            get
            {
                var res = new List<CellNameValueHolder>();
                if (_row.Row == null || _row.Model == null || _row.Model.Display == null)
                    return res;
                for (var i = 0; i < _row.Model.Display.Columns.Count; i++)
                {
                    // Async columns are skipped because their value is not held in the row.
                    if (_row.HasAsyncData(i))
                        continue;
                    var ri = _row.Model.Display.Columns[i].ResultIndex;
                    // Display columns without a result index have no value in the row and are left
                    // out.
                    if (ri != null)
                    {
                        var val = _row.Row.GetValue(ri.Value);
                        var cname = _row.Row.GetName(ri.Value);
                        res.Add(new CellNameValueHolder
                        {
                            Name = cname,
                            Value = val==null?"(NULL)":val.ToString()
                        });
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// 1 - based index of row in owner table (or filter expression used do retrieve the data) - returns <c>NULL</c> if not available
        /// </summary>
        public int? RowIndex => _row?.RowIndex1;

        /// <summary>
        /// Column name (full name corresponding to its SQL result), if the source row is accessible. 
        /// Returns <c>NULL</c> if not available (which can occure if cell is taken from settings etc.)
        /// </summary>
        public string ColumnName
        {
            get
            {
                if (_row == null)
                    return null;
                if (_row.Row == null)
                    return null;
                // Without a display, the name comes from the row structure only when the result
                // index is in range.
                if (_row.Model == null || _row.Model.Display == null)
                {
                    if (_row.Row.Structure != null && _resultIndex < _row.Row.Structure.ColumnCount)
                        return _row.Row.Structure.Columns[_resultIndex].Name;
                    return null;
                }
                else
                    return _row.Model.Display.Columns[_displayIndex].ResultName;
            }
        }

        /// <summary>
        /// Resolves the table and primary key values of the row that owns this cell, for user
        /// widgets. Any exception leaves the fields as they were, so a failed lookup means "no
        /// widget target".
        /// </summary>
        private void GetUserWidgetItem()
        {
            try
            {
                if (_row == null || _row.Row == null)
                    return;
                if (_row.Row.Structure != null && _resultIndex < _row.Row.Structure.ColumnCount)
                {
                    var c0 = _row.Model.Display.Columns[_displayIndex];
                    var c = c0.TableColumnObject;
                    if (c != null)
                    {
                        // When original columns are kept, they take priority over the display
                        // column for resolving the owning table.
                        if (_row._originalColumns != null)
                            c = _row._originalColumns[_resultIndex];
                        var myTable = c.TableDataAppObject;

                        var n2 = c.GetNativeReference();
                        // Without a native reference, the primary column of the factor class is
                        // used as the referenced column.
                        if (n2==null && c.FactorClass != null)
                            n2 = c.FactorClass.PrimaryColumn;
                        if (n2!=null)
                        {
                            var t = n2.TableDataAppObject;
                            // A column that refers to its own table is itself the key, so the cell
                            // value is the single key value.
                            if (t == c.TableDataAppObject)
                            {
                                var ir = c0.ResultIndex;
                                if (ir == null)
                                    return;
                                _userWidgetTable = t.FullName;
                                _pkValues = new [] { _row.Row[ir.Value].SafeToString() };
                                return;
                            }
                            else
                            {
                                // A reference to another table switches the lookup to the
                                // referenced column, so the key is searched in that table.
                                c = n2;
                            }
                        }
                        var table = c.TableDataAppObject as TableAppObject;

                        if (table != null && table.Table.PrimaryKey != null)
                        {
                            var l = new List<string>();
                            // Every key column must be found in the grid; if any is missing, the
                            // lookup returns and leaves the fields unset.
                            foreach (var colref in table.Table.PrimaryKey.Columns)
                            {
                                var colobj = new TableColumnAppObject(colref.RefColumn);
                                if (colobj.FactorClass==null)
                                    return;

                                // The display index is reused when it points at a column of the
                                // same factor class; otherwise the matching column of this table
                                // is searched for by factor class.
                                var displayIndex = _displayIndex;
                                if (displayIndex < 0 || displayIndex >= _row.Model.Display.Columns.Count ||
                                    _row.Model.Display.Columns[displayIndex].TableColumnObject.FactorClass !=
                                    colobj.FactorClass)
                                    displayIndex =
                                        _row.Model.Display.Columns.IndexOfIf(
                                            x => x.TableColumnObject == colobj.FactorClass.ColumnOf(myTable));
                                // As a fallback, the original column list is searched when the
                                // display has no matching column.
                                if (_row._originalColumns!=null && displayIndex<0)
                                {
                                    displayIndex = _row._originalColumns.IndexOfIf(x => x==colobj.FactorClass.ColumnOf(myTable));
                                }
                                // An index taken from the original columns must still be in range
                                // for the display columns, or the lookup stops.
                                if (displayIndex < 0 || displayIndex >= _row.Model.Display.Columns.Count)
                                    return;
                                if (_row.Model.Display.Columns[displayIndex].ResultIndex == null)
                                    return;
                                l.Add(_row.Row[_row.Model.Display.Columns[displayIndex].ResultIndex.Value].SafeToString());
                            }
                            // Both fields are set only after all key columns were resolved, so a
                            // partial key is never stored.
                            _userWidgetTable = table.FullName;
                            _pkValues = l.ToArray();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void WantGetUserWidgetItem()
        {
            // The lookup cost is paid once; every later caller gets the cached result.
            if (_userWidgetTargetGot)
                return;
            GetUserWidgetItem();
            _userWidgetTargetGot = true;
        }

        /// <summary>
        /// Array of primary key values to use for user widget, or <c>NULL</c> if user widget does not make sense
        /// </summary>
        public string[] PkValues
        {
            get
            {
                WantGetUserWidgetItem();
                return _pkValues;
            }
        }

        /// <summary>
        /// SQL Data type of this column, e.g. <c>nvarchar(250)</c> or <c>numeric(18,2)</c>. Returns <c>NULL</c> if this information is not available.
        /// </summary>
        public string SqlDataType
        {
            get
            {
                if (_row.Row == null)
                    return null;
                // Structure is read without a null check here, unlike ColumnName.
                return _row.Row.Structure.Columns[_resultIndex].DataType;
            }
        }

        /// <summary>
        /// Whether data must be loaded by <see cref="LoadAsyncData"/>. This is possible for columns with <see cref="TypeStorage.AsyncCursor"/>, due to the fact that this 
        /// type of fata is not support by unified <see cref="ICdlRecord"/> record
        /// </summary>
        public bool HasAsyncData => !_asyncLoaded && ColumnIsAsync;

        /// <summary>
        /// Asks the row whether the value of the display column at _displayIndex has to be fetched separately.
        /// </summary>
        private bool ColumnIsAsync => _row != null && _row.HasAsyncData(_displayIndex);

        /// <summary>
        /// Load and save with cell <see cref="HasAsyncData"/> data
        /// </summary>
        public System.Threading.Tasks.Task LoadAsyncData()
        {
            // An already loaded value returns a finished no-op task instead of querying again.
            if (_asyncLoaded)
                return System.Threading.Tasks.Task.Run(() => { });
            return System.Threading.Tasks.Task.Run(new Action(DoLoadAsyncData));
        }

        private void DoLoadAsyncData()
        {
            // Without a model or display nothing is queried, but the cell is still marked loaded
            // with a null value.
            if (_row.Model != null && _row.Model.Display != null)
            {
                var dcol = _row.Model.Display.Columns[_displayIndex];

                var myTable = dcol.TableColumn.OwnerTable;
                var source = new DmlfSource()
                {
                    TableOrView = myTable.FullName,
                };
                var sel = new DmlfSelect()
                {
                    SingleFrom = new DmlfFromItem()
                    {
                        Source = source
                    }
                };
                var cond = new DmlfAndCondition();
                var pkey = myTable.PrimaryKey;
                if (pkey != null)
                {
                    foreach (var pkcol in pkey.Columns)
                    {
                        // Key columns are matched by name against the grid's display columns; key
                        // columns not shown in the grid add no condition.
                        var colval =
                            _row.Model.Display.Columns.FirstOrDefault(c => c.TableColumn.Name == pkcol.RefColumn.Name);
                        if (colval != null)
                        {
                            cond.Conditions.Add(new DmlfEqualCondition()
                            {
                                LeftExpr = new DmlfColumnRefExpression()
                                {
                                    Column = new DmlfColumnRef()
                                    {
                                        ColumnName = colval.TableColumn.Name,
                                        Source = source
                                    }
                                },
                                RightExpr = new DmlfLiteralExpression()
                                {
                                    Value = _row.Row[colval.ResultIndex.Value]
                                }
                            });
                        }
                    }

                    // The query is built as SELECT <column> FROM <table> WHERE key1 = v1 AND ...;
                    // with no matched key column nothing is queried and the cell stays unloaded.
                    if (cond.Conditions.Count == 0)
                        return;
                    sel.Where = new DmlfWhere()
                    {
                        Condition = cond
                    };
                    sel.Columns.Add(DmlfResultField.BuildFromColumn(dcol.TableColumn.Name, source));
                    using (var conn = _row.Model.DataConnection.OpenConnection())
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = sel.ToSql(DatabaseConnection.CurrentFactory);
                            // ExecuteScalar keeps only the first column of the first row, and
                            // gives null when no row matches.
                            _asyncValue = cmd.ExecuteScalar();
                        }
                    }
                }
            }
            // The flag is set last, so a query exception leaves the cell unloaded and loading can
            // be retried.
            _asyncLoaded = true;
        }

        /// <summary>
        /// Get data value into general <see cref="ICdlValueWriter"/>
        /// </summary>
        /// <param name="writer"></param>
        public void GetData(ICdlValueWriter writer)
        {
            // A value loaded asynchronously takes priority over the row value.
            if (_asyncLoaded)
            {
                writer.ReadFrom(_asyncValue);
                return;
            }
            if (_row == null || _row.Row == null)
                return;
            // Reads the value first so the writer copies this column from the record.
            _row.Row.ReadValue(_resultIndex);
            writer.ReadFrom(_row.Row);
        }

        /// <summary>
        /// Convert data to text
        /// </summary>
        /// <returns></returns>
        public string GetTextData()
        {
            GetData(_formatter);
            return _formatter.GetText();
        }

        /// <summary>
        /// Save data in grid, or commited to pending changes
        /// </summary>
        /// <param name="reader"></param>
        public void SetData(ICdlValueReader reader)
        {
            if (IsReadOnly)
                return;
            // Value is written into the row's cell at the display index, boxed from the reader's
            // typed value.
            _row.Cells[_displayIndex].Value = reader.BoxTypedValue();
        }

        /// <summary>
        /// Is data read only. If true, its impossible to save it to table
        /// </summary>
        public bool IsReadOnly => _row == null;

        public override void GetDetails(DetailWidgetCollection detailCollection, IShellContext context, StringBuilder errorsSb, bool multipleObjects)
        {
            base.GetDetails(detailCollection, context, errorsSb, multipleObjects);
            detailCollection.Add(new TextDataWidgetMiner());
            // A leading "<" offers the XML viewer; the text is formatted again on each call.
            if (GetTextData().StartsWith("<"))
                detailCollection.Add(new XmlDataWidgetMiner());
            // Async columns get image and hex viewers, since their value may be binary.
            if (ColumnIsAsync)
            {
                detailCollection.Add(new ImageDataWidgetMiner());
                detailCollection.Add(new HexaWidgetMiner());
            }
            if (!multipleObjects)
            {
                WantGetUserWidgetItem();
                // Row widget only for a single key value; composite keys get no widget.
                if (_userWidgetTable!=null && _pkValues!=null && _pkValues.Length==1)
                    detailCollection.Add(new RowValuesWidgetMiner(_userWidgetTable));
            }
        }

        /// <summary>
        /// True if this cell is compatible with SQL button of this target
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public override bool IsCompatibleWithTarget(UserWidgetTarget target)
        {
            WantGetUserWidgetItem();
            return
                _userWidgetTable != null &&
                target.IsTable && target.FullName == _userWidgetTable;
        }

        /// <summary>
        /// Display name - constant text
        /// </summary>
        public override string DisplayName => "Cell data";

        /// <summary>
        /// Sql initialization for user widgets
        /// </summary>
        /// <returns></returns>
        public override string GetUserWidgetSqlInitialization()
        {
            WantGetUserWidgetItem();
            if (_pkValues == null)
                return null;
            if (_pkValues.Length != 1)
                return null;
            // Key value goes in with the dumper's %v placeholder for the current factory, declared
            // as nvarchar(250).
            return SqlDumper.Format(DatabaseConnection.CurrentFactory, "declare @value nvarchar(250);set @value=%v;", _pkValues[0]);
        }

        /// <summary>
        /// Target for tracking favorite objects for user widgets
        /// </summary>
        public override string UserWidgetTargetCacheKey
        {
            get
            {
                WantGetUserWidgetItem();
                return _userWidgetTable != null ? UserWidgetTarget.FromTable(_userWidgetTable).ContentId : null;
            }
        }

        /// <summary>
        /// Default user widget target
        /// </summary>
        /// <returns></returns>
        public override UserWidgetTarget GetDefaultUserWidgetTarget()
        {
            WantGetUserWidgetItem();
            if (_userWidgetTable==null)
                return null;
            return UserWidgetTarget.FromTable(_userWidgetTable);
        }

        /// <summary>
        /// Single display text with table and primary key data
        /// </summary>
        /// <returns></returns>
        public override string GetSingleDisplayText()
        {
            WantGetUserWidgetItem();
            if (_userWidgetTable != null && _pkValues!=null && _pkValues.Length==1)
            {
                // Example: table dbo.Orders with key 42 gives "dbo.Orders [ID=42]".
                return string.Format("{0} [ID={1}]", _userWidgetTable, _pkValues[0]);
            }
            return "1 cell";
        }

        /// <summary>
        /// Display text for multiple objects.
        /// </summary>
        /// <param name="objects">List of objects</param>
        public override string GetMultipleDisplayText(List<AppObject> objects)
        {
            var lst = objects.OfType<CellDataAppObject>().ToList();
            // Only a list made entirely of cells uses "N cells"; mixed lists fall back to the base
            // text.
            if (lst.Count != objects.Count)
                return base.GetMultipleDisplayText(objects);
            return string.Format("{0} cells", lst.Count);
        }

        /// <summary>
        /// No sql for this
        /// </summary>
        /// <param name="sqlgens"></param>
        /// <param name="context"></param>
        public override void GetSqlTemplates(HashSet<ISqlGenerator> sqlgens, IShellContext context=null)
        {
        }

        public override void CreateMenu(IMenuBuilder mb)
        {
        }
    }
}
