using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.SqlServer;

namespace TeldaVan.Core.GridView
{
    /// <summary>
    /// What a data grid shows of a table, view, portable view or stored result: the select built
    /// from the structure (base source aliased "basetbl", referenced tables left-joined for
    /// columns reached through a foreign key and for the info hints of key columns) and the
    /// display columns in grid order. Columns hidden in the column manager come last, with no
    /// DisplayIndex.
    /// </summary>
    public class TableDataDisplay
    {
        /// <summary>
        /// One column of the display; ResultIndex addresses its value in a row of the select (or of
        /// local storage), HintIndex the info value shown beside it.
        /// </summary>
        public class Column
        {
            public string HeaderText { get; set; }
            public string UniquePath { get; set; }
            public string ResultName { get; set; }
            public int? DisplayIndex { get; set; }
            public int? ResultIndex { get; set; }
            public int? HintIndex { get; set; }
            public ColumnInfo TableColumn { get; set; }
            public ColumnAppObject TableColumnObject { get; set; }
            public ColumnAppObject SourceColumnObject { get { return TableColumnObject; } }
            public StructuredIdentifier ColumnPath { get { return new StructuredIdentifier(UniquePath.Split('/')); } }
            public DbTypeBase CommonType { get; set; }
            public DmlfExpression ResultExpression { get; set; }
            public bool NotNull { get; set; }
            public bool IsPrimaryKey { get { return TableColumn != null && TableColumn.PrimaryKey; } }
            public bool IsForeignKey { get { return TableColumn != null && TableColumn.GetForeignKeys().Any(); } }
            public bool IsDataLength { get; set; }
            public bool IsReadOnly { get; set; }
        }

        /// <summary>
        /// A column of the base source: its name, and the table column it comes from when known.
        /// </summary>
        class SourceColumn
        {
            public string Name;
            public ColumnInfo TableColumn;
            public DbTypeBase CommonType;
            public bool NotNull;
            public CdlDataColumnInfo Info;
        }

        public List<Column> Columns { get; private set; }
        public DmlfSelect Select { get; private set; }
        public DatabaseConnectionBase Connection { get; set; }
        public bool HasColumnChanges { get; private set; }

        DmlfSource _baseSource;
        List<SourceColumn> _sourceColumns = new List<SourceColumn>();
        List<CdlDataColumnInfo> _columnInfos = new List<CdlDataColumnInfo>();
        Dictionary<string, DmlfSource> _joins = new Dictionary<string, DmlfSource>();
        int[] _primaryKey;

        public TableDataDisplay(TableInfo table, ColumnLayoutProjectItem layout, LinkedDatabaseInfo linkedInfo, DatabaseConnectionBase connection)
        {
            Connection = connection;
            foreach (var col in table.Columns)
                AddSourceColumn(col.Name, col, col.CommonType, col.NotNull, table.FullName);
            BuildSelect(new DmlfSource { TableOrView = table.FullName, Alias = "basetbl", LinkedInfo = linkedInfo }, layout);
        }

        public TableDataDisplay(ViewInfo view, ColumnLayoutProjectItem layout, LinkedDatabaseInfo linkedInfo)
        {
            AddQueryColumns(view.QueryInfo, view.OwnerDatabase ?? DatabaseConnection.CurrentStructure, view.FullName);
            BuildSelect(new DmlfSource { TableOrView = view.FullName, Alias = "basetbl", LinkedInfo = linkedInfo }, layout);
        }

        public TableDataDisplay(PortableViewAppObject portableView, ColumnLayoutProjectItem layout)
        {
            AddQueryColumns(portableView.ResultInfo, DatabaseConnection.CurrentStructure, null);
            BuildSelect(portableView.CreateDmlfSource("basetbl"), layout);
        }

        /// <summary>
        /// A stored query result: columns address the storage by position, there is no select.
        /// </summary>
        public TableDataDisplay(QueryResultInfo resultInfo)
        {
            AddQueryColumns(resultInfo, null, null);
            BuildStorageColumns();
        }

        /// <summary>
        /// Columns of a row structure; with createSelect, a select of that table is built too,
        /// otherwise the columns address local storage by position.
        /// </summary>
        public TableDataDisplay(TableInfo structure, bool createSelect)
        {
            foreach (var col in structure.Columns)
                AddSourceColumn(col.Name, createSelect ? col : null, col.CommonType, col.NotNull, createSelect ? structure.FullName : null);
            if (createSelect)
                BuildSelect(new DmlfSource { TableOrView = structure.FullName, Alias = "basetbl" }, null);
            else
                BuildStorageColumns();
        }

        void AddSourceColumn(string name, ColumnInfo tableColumn, DbTypeBase type, bool notNull, NameWithSchema infoTable, string infoColumn = null)
        {
            _sourceColumns.Add(new SourceColumn
            {
                Name = name,
                TableColumn = tableColumn,
                CommonType = type,
                NotNull = notNull,
                Info = new CdlDataColumnInfo { TableName = infoTable, TableColumnName = infoTable != null ? (infoColumn ?? name) : null },
            });
        }

        void AddQueryColumns(QueryResultInfo info, DatabaseInfo db, NameWithSchema view)
        {
            if (info == null)
                return;
            foreach (var col in info.Columns)
            {
                var orig = db != null ? col.FindOriginalColumn(db, view) : null;
                var baseTable = col.BaseTableName != null ? new NameWithSchema(col.BaseSchemaName, col.BaseTableName) : null;
                AddSourceColumn(col.Name, orig, col.CommonType, col.NotNull, baseTable, col.BaseColumnName);
            }
        }

        /// <summary>
        /// Unique path of a result name: a repeated name gets "#2", "#3"... appended.
        /// </summary>
        string MakeUniquePath(string name)
        {
            string res = name;
            for (int i = 2; Columns.Any(x => x.UniquePath == res); i++)
                res = name + "#" + i;
            return res;
        }

        Column CreateColumn(SourceColumn src, string path, int? resultIndex)
        {
            return new Column
            {
                HeaderText = src.Name,
                ResultName = src.Name,
                UniquePath = MakeUniquePath(path),
                ResultIndex = resultIndex,
                TableColumn = src.TableColumn,
                TableColumnObject = src.TableColumn != null ? new TableColumnAppObject(src.TableColumn) : null,
                CommonType = src.CommonType,
                NotNull = src.NotNull,
            };
        }

        void BuildStorageColumns()
        {
            Columns = new List<Column>();
            for (int i = 0; i < _sourceColumns.Count; i++)
            {
                Columns.Add(CreateColumn(_sourceColumns[i], _sourceColumns[i].Name, i));
                _columnInfos.Add(_sourceColumns[i].Info);
            }
            var keys = _sourceColumns.Select((x, i) => x.TableColumn != null && x.TableColumn.PrimaryKey ? i : -1).Where(x => x >= 0).ToArray();
            _primaryKey = keys.Length > 0 ? keys : null;
            Arrange(null, null);
        }

        /// <summary>
        /// Adds a result column to the select and returns its index.
        /// </summary>
        int AddResult(DmlfExpression expr, CdlDataColumnInfo info)
        {
            Select.Columns.Add(new DmlfResultField { Expr = expr });
            _columnInfos.Add(info ?? new CdlDataColumnInfo());
            return Select.Columns.Count - 1;
        }

        static DmlfExpression ColumnExpr(string name, DmlfSource source)
        {
            return new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = name, Source = source } };
        }

        bool IsSqlite
        {
            get { return Connection != null && Connection.DatabaseFactory.Identifiers.Contains("sqlite"); }
        }

        /// <summary>
        /// The source of a referenced table, joined for the path of key columns (e.g. "CustomerId"
        /// or "OrderId/CustomerId"); null when a column of the path references no table.
        /// </summary>
        DmlfSource GetJoin(string[] keyPath, out TableInfo table)
        {
            table = null;
            if (DatabaseProject.Instance == null)
                return null;
            DmlfSource source = _baseSource;
            ColumnInfo keyColumn = _sourceColumns.FirstOrDefault(x => x.Name == keyPath[0])?.TableColumn;
            string keyName = keyPath[0];
            for (int i = 0; i < keyPath.Length; i++)
            {
                if (i > 0)
                {
                    keyColumn = table.FindColumn(keyPath[i]);
                    keyName = keyPath[i];
                }
                table = DatabaseProject.Instance.FindTableReferencedBy(keyColumn);
                if (table == null || table.PrimaryKey == null)
                    return null;
                string key = String.Join("/", keyPath.Take(i + 1));
                DmlfSource joined;
                if (!_joins.TryGetValue(key, out joined))
                {
                    joined = new DmlfSource { TableOrView = table.FullName, Alias = "ref" + (_joins.Count + 1), LinkedInfo = _baseSource.LinkedInfo };
                    var rel = new DmlfRelation { Reference = joined, JoinType = DmlfJoinType.Left };
                    rel.Conditions.Add(new DmlfEqualCondition { LeftExpr = ColumnExpr(keyName, source), RightExpr = ColumnExpr(table.PrimaryKey.Columns[0].RefColumnName, joined) });
                    Select.From[0].Relations.Add(rel);
                    _joins[key] = joined;
                }
                source = joined;
            }
            return source;
        }

        void BuildSelect(DmlfSource baseSource, ColumnLayoutProjectItem layout)
        {
            _baseSource = baseSource;
            Select = new DmlfSelect();
            Select.From.Add(new DmlfFromItem { Source = baseSource });
            Columns = new List<Column>();

            // Active paths: the layout's order, then columns it neither orders nor excludes (added
            // to the table later), then the joined columns it includes. The layout keeps paths as
            // identifiers ("[CustomerId].[Name]"), the display as "CustomerId/Name".
            Func<List<string>, List<string>> toPaths = list => list.Select(StructuredIdentifier.Parse).Where(x => x != null).Select(x => String.Join("/", x.NameItems)).ToList();
            var paths = new List<string>();
            var excluded = new List<string>();
            if (layout != null)
            {
                HasColumnChanges = layout.ExcludedColumns.Any() || layout.IncludedColumns.Any();
                paths.AddRange(toPaths(layout.OrderedColumns));
                excluded = toPaths(layout.ExcludedColumns);
            }
            paths.AddRange(_sourceColumns.Select(x => x.Name).Where(x => !paths.Contains(x) && !excluded.Contains(x)));
            if (layout != null)
                paths.AddRange(toPaths(layout.IncludedColumns).Where(x => !paths.Contains(x)));

            foreach (var path in paths.Distinct())
            {
                var items = path.Split('/');
                if (items.Length == 1)
                {
                    var src = _sourceColumns.FirstOrDefault(x => x.Name == path);
                    if (src == null)
                        continue;
                    var column = CreateColumn(src, path, null);
                    column.ResultExpression = ColumnExpr(src.Name, baseSource);
                    // Long binary values are not fetched: the grid shows their length and loads
                    // the data on request.
                    var bin = src.CommonType as DbTypeBinary;
                    if (bin != null && (bin.IsLong || (src.TableColumn != null && src.TableColumn.Length == -1)))
                    {
                        column.IsDataLength = true;
                        column.ResultExpression = new DmlfFuncCallExpression(IsSqlite ? "length" : "DATALENGTH", column.ResultExpression);
                    }
                    column.IsReadOnly = column.IsDataLength || (src.TableColumn == null && src.Info.TableName == null);
                    column.ResultIndex = AddResult(column.ResultExpression, column.IsDataLength ? new CdlDataColumnInfo() : src.Info);
                    Columns.Add(column);
                }
                else
                {
                    TableInfo table;
                    var joined = GetJoin(items.Take(items.Length - 1).ToArray(), out table);
                    var tcol = table != null && joined != null ? table.FindColumn(items.Last()) : null;
                    if (tcol == null)
                        continue;
                    var column = CreateColumn(new SourceColumn { Name = tcol.Name, TableColumn = tcol, CommonType = tcol.CommonType, NotNull = false }, path, null);
                    column.HeaderText = path.Replace("/", ".");
                    column.ResultExpression = ColumnExpr(tcol.Name, joined);
                    column.IsReadOnly = true;
                    column.ResultIndex = AddResult(column.ResultExpression, new CdlDataColumnInfo { TableName = table.FullName, TableColumnName = tcol.Name });
                    Columns.Add(column);
                }
            }

            // Info hints: the representative column of the table a key column references.
            if (layout == null || !layout.DisableAutomaticJoins)
            {
                foreach (var column in Columns.Where(x => x.TableColumn != null && !x.UniquePath.Contains("/")).ToList())
                {
                    TableInfo table;
                    var joined = GetJoin(new[] { column.ResultName }, out table);
                    var rep = joined != null ? DatabaseProject.Instance.GetRepresentativeColumn(table) : null;
                    if (rep != null)
                        column.HintIndex = AddResult(ColumnExpr(rep.Name, joined), null);
                }
            }

            // The primary key is always selected, so rows can be edited, checked and keyed.
            var pkcols = _sourceColumns.Where(x => x.TableColumn != null && x.TableColumn.PrimaryKey && x.Info.TableName != null).ToList();
            var keys = new List<int>();
            foreach (var pk in pkcols)
            {
                var col = Columns.FirstOrDefault(x => x.UniquePath == pk.Name && !x.IsDataLength);
                keys.Add(col != null ? col.ResultIndex.Value : AddResult(ColumnExpr(pk.Name, baseSource), pk.Info));
            }
            _primaryKey = keys.Count > 0 ? keys.ToArray() : null;

            DefaultSort = new DmlfSortOrderCollection();
            if (_primaryKey != null)
            {
                foreach (int index in _primaryKey)
                    DefaultSort.Add(new DmlfSortOrderItem { Expr = Select.Columns[index].Expr, OrderType = DmlfSortOrderType.Ascending });
            }
            else
            {
                // SQL Server can't sort text, ntext, xml or spatial values.
                var first = Columns.FirstOrDefault(x => x.IsDataLength || DbTypeBase.IsComparable(x.CommonType));
                if (first != null)
                    DefaultSort.Add(new DmlfSortOrderItem { Expr = first.ResultExpression, OrderType = DmlfSortOrderType.Ascending });
            }
            Arrange(null, null);
        }

        /// <summary>
        /// Sort used when the user chose none: the primary key, or the first column that can be
        /// sorted (none when no column can).
        /// </summary>
        public DmlfSortOrderCollection DefaultSort { get; private set; }

        /// <summary>
        /// Puts the columns into grid order: frozen ones first, hidden ones last without a
        /// DisplayIndex; the others keep their order.
        /// </summary>
        public void Arrange(ICollection<string> hidden, ICollection<string> frozen)
        {
            Func<Column, int> group = c => hidden != null && hidden.Contains(c.UniquePath) ? 2 : (frozen != null && frozen.Contains(c.UniquePath) ? 0 : 1);
            Columns = Columns.OrderBy(group).ToList();
            for (int i = 0; i < Columns.Count; i++)
                Columns[i].DisplayIndex = group(Columns[i]) == 2 ? (int?)null : i;
        }

        public int VisibleColumnCount
        {
            get { return Columns.Count(x => x.DisplayIndex != null); }
        }

        public Column GetColumnByUniquePath(string path)
        {
            if (path == null)
                return null;
            return Columns.FirstOrDefault(x => x.UniquePath == path);
        }

        public string GetUniquePath(int? displayIndex)
        {
            if (displayIndex == null)
                return null;
            return Columns.FirstOrDefault(x => x.DisplayIndex == displayIndex)?.UniquePath;
        }

        /// <summary>
        /// Result indexes of the primary key columns; null when there is no primary key.
        /// </summary>
        public int[] GetPrimaryKeyColumnIndexes()
        {
            return _primaryKey;
        }

        /// <summary>
        /// Result indexes of the columns whose values are loaded on request (long binary data).
        /// </summary>
        public int[] GetAsyncColumnIndexes()
        {
            return Columns.Where(x => x.IsDataLength && x.ResultIndex != null).Select(x => x.ResultIndex.Value).ToArray();
        }

        /// <summary>
        /// Base table and column of each result column, for compiling change sets.
        /// </summary>
        public List<CdlDataColumnInfo> GetColumnInfos()
        {
            return _columnInfos;
        }

        public List<AvailableColumnDefinition> GetAvailableColumns()
        {
            return _sourceColumns.Select(x => new AvailableColumnDefinition { Name = x.Name, Source = x.TableColumn }).ToList();
        }

        /// <summary>
        /// SQL text of a select in the dialect of the display's connection (the current one when it
        /// has none).
        /// </summary>
        public string GetQuery(DmlfSelect select)
        {
            var conn = Connection ?? DatabaseConnection.Current;
            if (conn != null)
                return conn.GenerateScript(select.GenSql);
            return select.ToSql(SqlServerDatabaseFactory.Instance);
        }
    }
}
