using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.DesignerTools;

namespace TeldaVan.Core.QueryDesign
{
    /// <summary>
    /// One query of the visual query designer: its tables, joins, column settings and WHERE
    /// conditions, turned into SELECT, INSERT, UPDATE or DELETE through the DML framework. Each
    /// subquery keeps its own results and messages.
    /// </summary>
    public class QueryDesignSubqueryModel : DesignerViewModelBase
    {
        string _name;
        QueryDesignType _queryType;
        int _topRecords;
        string _targetTableName;
        bool _showJoinCondition;
        int _selectedTabIndex;
        int _currentResultIndex;
        QueryDesignColumn _selectedColumn;
        string _sql;
        bool _recomputing;
        QueryComputedModel _computed;
        bool _inModifiedSubquery;
        /// <summary>Generated source of each computed table, filled while a command is built.</summary>
        Dictionary<QueryComputedTable, DmlfSource> _sources = new Dictionary<QueryComputedTable, DmlfSource>();

        /// <summary>
        /// While above zero, ChangedSql does nothing; used to batch several changes into one
        /// regeneration.
        /// </summary>
        public int DenyChangeSql;

        public QueryDesignViewModel Designer { get; private set; }
        public ObservableCollection<QueryResultViewModel> Results { get; private set; }
        public ObservableCollection<ExecutableMessageItemModel> Messages { get; private set; }
        public DesignerParametersViewModel Parameters { get; private set; }

        /// <summary>
        /// Root of the WHERE condition tree (a group whose children must all match).
        /// </summary>
        public QueryDesignCondition Condition { get; private set; }

        public QueryDesignSubqueryModel(QueryDesignViewModel designer)
        {
            Designer = designer;
            Results = new ObservableCollection<QueryResultViewModel>();
            Messages = new ObservableCollection<ExecutableMessageItemModel>();
            Parameters = new DesignerParametersViewModel();
            Condition = new QueryDesignCondition(this, null);
        }

        [XmlElem]
        public string Name
        {
            get { return _name; }
            set { _name = value; NotifyChanged("Name"); }
        }

        [XmlElem]
        public QueryDesignType QueryType
        {
            get { return _queryType; }
            set
            {
                _queryType = value;
                NotifyChanged("QueryType");
                NotifyChanged("IsSelect");
                NotifyChanged("IsUpdate");
                NotifyChanged("IsDelete");
                NotifyChanged("IsInsertIntoNew");
                NotifyChanged("IsInsertIntoExisting");
                foreach (var table in Tables)
                    table.OnChangePrimaryTableOrQueryType();
                Modify();
                ChangedSql();
            }
        }

        public bool IsSelect => QueryType == QueryDesignType.Select;
        public bool IsUpdate => QueryType == QueryDesignType.Update;
        public bool IsDelete => QueryType == QueryDesignType.Delete;
        public bool IsInsertIntoNew => QueryType == QueryDesignType.InsertIntoNew;
        public bool IsInsertIntoExisting => QueryType == QueryDesignType.InsertIntoExisting;

        /// <summary>
        /// Row limit of the executed SELECT; 0 means all rows.
        /// </summary>
        [XmlElem]
        public int TopRecords
        {
            get { return _topRecords; }
            set { _topRecords = value; NotifyChanged("TopRecords"); Modify(); }
        }

        /// <summary>
        /// Target table of INSERT queries, e.g. "dbo.Archive".
        /// </summary>
        [XmlElem]
        public string TargetTableName
        {
            get { return _targetTableName; }
            set { _targetTableName = value; NotifyChanged("TargetTableName"); Modify(); ChangedSql(); }
        }

        [XmlElem]
        public bool ShowJoinCondition
        {
            get { return _showJoinCondition; }
            set { _showJoinCondition = value; NotifyChanged("ShowJoinCondition"); }
        }

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set { _selectedTabIndex = value; NotifyChanged("SelectedTabIndex"); }
        }

        public int CurrentResultIndex
        {
            get { return _currentResultIndex; }
            set { _currentResultIndex = value; NotifyChanged("CurrentResultIndex"); }
        }

        public QueryDesignColumn SelectedColumn
        {
            get { return _selectedColumn; }
            set { _selectedColumn = value; NotifyChanged("SelectedColumn"); }
        }

        /// <summary>
        /// Generated SQL text, refreshed by ChangedSql.
        /// </summary>
        public string Sql => _sql;

        public bool IsGrouped => Tables.SelectMany(x => x.Columns).Any(x => x.IsGrouped);

        public List<QueryDesignTable> Tables => Items.OfType<QueryDesignTable>().ToList();

        /// <summary>
        /// A copy, so callers may change Items while looping.
        /// </summary>
        public List<QueryDesignReference> References => Items.OfType<QueryDesignReference>().ToList();

        public List<QueryDesignColumn> OutputColumns => Tables.SelectMany(x => x.Columns).Where(x => x.IsOutput).OrderBy(x => x.ColumnIndex).ToList();

        List<QueryDesignColumn> AllColumns => Tables.SelectMany(x => x.Columns).ToList();

        public void Modify()
        {
            Designer.Modify();
        }

        public void ShowCurrentColumn()
        {
            Messenger.Default.Send(new Messages.ShowCurrentColumn { Model = this });
        }

        #region Tables and references

        protected override DesignerTableBase CreateTable()
        {
            return new QueryDesignTable(this);
        }

        protected override DesignerReferenceBase CreateReference()
        {
            return new QueryDesignReference(this);
        }

        protected override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (!_recomputing && DenyChangeSql == 0)
            {
                Modify();
                ChangedSql();
            }
        }

        /// <summary>
        /// An alias is acceptable when no table of this query is already named so (case ignored).
        /// </summary>
        public bool AcceptableAlias(string alias)
        {
            return !Tables.Any(x => String.Compare(x.NameOrAlias, alias, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Tables dropped at pt are placed from there, each 30 points lower and to the right; without
        /// a point the view places them. A table already in the query gets a numbered alias.
        /// </summary>
        public override void AddTables(IEnumerable<TableDataAppObject> tables, Point? pt = null)
        {
            var added = new List<DesignerTableBase>();
            DenyChangeSql++;
            try
            {
                foreach (var obj in tables)
                {
                    var table = new QueryDesignTable(this);
                    var pv = obj as PortableViewAppObject;
                    if (pv != null)
                    {
                        table.ObjectType = QueryDesignTable.QueryDesignObjectType.PortableView;
                        table.ItemName = pv.Item.NameLower;
                    }
                    else
                    {
                        table.ObjectType = obj is ViewAppObject ? QueryDesignTable.QueryDesignObjectType.View : QueryDesignTable.QueryDesignObjectType.Table;
                        table.FullName = obj.FullName;
                        table.LinkedInfo = obj.LinkedInfo;
                    }
                    AssignUniqueAlias(table);
                    if (pt != null)
                    {
                        table.Left = pt.Value.X + 30 * added.Count;
                        table.Top = pt.Value.Y + 30 * added.Count;
                    }
                    table.FillFromDatabase();
                    Items.Add(table);
                    added.Add(table);
                }
            }
            finally
            {
                DenyChangeSql--;
            }
            if (pt == null)
                PlaceAddedTables(added);
            Modify();
            ChangedSql();
        }

        void AssignUniqueAlias(QueryDesignTable table)
        {
            var name = table.FullName != null ? table.FullName.Name : table.ItemName;
            if (AcceptableAlias(table.NameOrAlias))
                return;
            int index = 2;
            while (!AcceptableAlias(name + index))
                index++;
            table.TableAlias = name + index;
        }

        /// <summary>
        /// Adds the given subquery of the same designer as a source table of this one.
        /// </summary>
        public void AddSubqueryReference(QueryDesignSubqueryModel subquery)
        {
            if (subquery == null || subquery == this)
                return;
            var table = new QueryDesignTable(this)
            {
                ObjectType = QueryDesignTable.QueryDesignObjectType.Subquery,
                ItemName = subquery.Name,
            };
            AssignUniqueAlias(table);
            table.FillFromDatabase();
            Items.Add(table);
            PlaceAddedTables(new List<DesignerTableBase> { table });
        }

        public override void AddReferenceBase(DesignerColumnBase col1, DesignerColumnBase col2)
        {
            AddReference((QueryDesignColumn)col1, (QueryDesignColumn)col2);
        }

        /// <summary>
        /// Joins two columns: col1 gets the join condition "=[table2].[col2]" and, when the two
        /// tables have no designer link yet, an inner join link is added.
        /// </summary>
        public void AddReference(QueryDesignColumn col1, QueryDesignColumn col2)
        {
            if (col1 == null || col2 == null || col1.Table == col2.Table)
                return;
            DenyChangeSql++;
            try
            {
                if (!References.Any(x => x.JoinType != QueryDesignReferenceType.Computed && x.IsTableJoin(col1.Table, col2.Table)))
                {
                    var reference = new QueryDesignReference(this) { Table1 = col1.Table, Table2 = col2.Table };
                    reference.JoinType = QueryDesignReferenceType.Inner;
                    Items.Add(reference);
                }
                col1.JoinConditionFilter = "=" + col2.FullSqlName;
            }
            finally
            {
                DenyChangeSql--;
            }
            Modify();
            ChangedSql();
        }

        /// <summary>
        /// Draws a join that QueryComputedModel derived from a column filter.
        /// </summary>
        public void AddComputedReference(QueryComputedReference computed)
        {
            DenyChangeSql++;
            try
            {
                var reference = new QueryDesignReference(this)
                {
                    Table1 = computed.Table1.BasedOn,
                    Table2 = computed.Table2.BasedOn,
                    Computed = computed,
                };
                reference.JoinType = QueryDesignReferenceType.Computed;
                Items.Add(reference);
            }
            finally
            {
                DenyChangeSql--;
            }
        }

        public void SetPrimaryTable(QueryDesignTable table)
        {
            foreach (var t in Tables)
            {
                t.IsPrimaryTable = t == table;
                t.OnChangePrimaryTableOrQueryType();
            }
            Modify();
            ChangedSql();
        }

        public QueryDesignColumn FindColumn(string expr)
        {
            if (String.IsNullOrEmpty(expr))
                return null;
            var cols = AllColumns;
            return cols.FirstOrDefault(x => x.FullSqlName == expr)
                ?? cols.FirstOrDefault(x => String.Compare(x.FullDesignerName, expr, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// A column switched on gets the next free index, so it is output last; a column that is
        /// already output keeps its index.
        /// </summary>
        public int GetNewOutputIndex(QueryDesignColumn column)
        {
            if (column.IsOutput && column.ColumnIndex >= 0)
                return column.ColumnIndex;
            var others = AllColumns.Where(x => x != column && x.IsOutput).ToList();
            return others.Any() ? others.Max(x => x.ColumnIndex) + 1 : 0;
        }

        /// <summary>
        /// null removes the column from the sort; true/false sorts it descending/ascending, keeping
        /// its position when it is already sorted, otherwise as the last sort key.
        /// </summary>
        public void SetSort(QueryDesignColumn column, bool? desc)
        {
            if (desc == null)
            {
                SetSort(column, 0);
                return;
            }
            int position = column.SortOrder != 0 ? Math.Abs(column.SortOrder) : SortedColumns().Count(x => x != column) + 1;
            SetSort(column, desc.Value ? -position : position);
        }

        /// <summary>
        /// Puts the column at position |order| of the sort keys (sign = direction, 0 = unsorted) and
        /// renumbers the other sorted columns 1, 2, 3... keeping their directions.
        /// </summary>
        public void SetSort(QueryDesignColumn column, int order)
        {
            var sorted = SortedColumns().Where(x => x != column).ToList();
            if (order != 0)
                sorted.Insert(Math.Min(Math.Abs(order) - 1, sorted.Count), column);
            DenyChangeSql++;
            try
            {
                if (order == 0)
                    column.SortOrder = 0;
                for (int i = 0; i < sorted.Count; i++)
                {
                    bool isDesc = sorted[i] == column ? order < 0 : sorted[i].SortOrder < 0;
                    sorted[i].SortOrder = isDesc ? -(i + 1) : i + 1;
                }
            }
            finally
            {
                DenyChangeSql--;
            }
            Modify();
            ChangedSql();
        }

        List<QueryDesignColumn> SortedColumns()
        {
            return AllColumns.Where(x => x.SortOrder != 0).OrderBy(x => Math.Abs(x.SortOrder)).ToList();
        }

        public void RenamedSubquery(string oldname, string newname)
        {
            foreach (var table in Tables)
                table.RenamedSubquery(oldname, newname);
        }

        /// <summary>
        /// Tables built on the changed subquery reload their columns; then this query is regenerated.
        /// </summary>
        public void ModifiedSubquery(QueryDesignSubqueryModel subquery)
        {
            if (subquery == this || _inModifiedSubquery)
                return;
            _inModifiedSubquery = true;
            try
            {
                bool changed = false;
                DenyChangeSql++;
                try
                {
                    foreach (var table in Tables)
                        changed |= table.ModifiedSubquery(subquery);
                }
                finally
                {
                    DenyChangeSql--;
                }
                if (changed)
                    ChangedSql();
            }
            finally
            {
                _inModifiedSubquery = false;
            }
        }

        public void ReloadFromDatabase()
        {
            DenyChangeSql++;
            try
            {
                foreach (var table in Tables)
                    table.ReloadFromDatabase();
            }
            finally
            {
                DenyChangeSql--;
            }
            ChangedSql();
        }

        /// <summary>
        /// Rewrites qualified column names (old full SQL name to new) in conditions, join
        /// conditions, filters and update expressions, e.g. after a table got an alias.
        /// </summary>
        public void MapNames(Dictionary<string, string> map)
        {
            var changes = map.Where(x => x.Key != x.Value).ToList();
            if (!changes.Any())
                return;
            Func<string, string> replace = text =>
            {
                if (String.IsNullOrEmpty(text))
                    return text;
                // Two steps through unique markers, so a new name equal to another old name is not
                // replaced twice.
                for (int i = 0; i < changes.Count; i++)
                    text = text.Replace(changes[i].Key, "\u0001" + i + "\u0002");
                for (int i = 0; i < changes.Count; i++)
                    text = text.Replace("\u0001" + i + "\u0002", changes[i].Value);
                return text;
            };
            Condition.MapNames(map);
            foreach (var col in AllColumns)
            {
                var join = replace(col.JoinConditionFilter);
                if (join != col.JoinConditionFilter)
                    col.JoinConditionFilter = join;
                var update = replace(col.UpdateExpression);
                if (update != col.UpdateExpression)
                    col.UpdateExpression = update;
                var filter = replace(col.Filter);
                if (filter != col.Filter)
                    col.Filter = filter;
            }
        }

        #endregion

        #region Change handling

        /// <summary>
        /// Recomputes the joins, regenerates the SQL text, and tells the designer and the data
        /// previews; does nothing while DenyChangeSql is raised.
        /// </summary>
        public void ChangedSql()
        {
            if (DenyChangeSql > 0 || _recomputing)
                return;
            try
            {
                _sql = GetSql(false).ToString();
            }
            catch (Exception ex)
            {
                _sql = "-- " + ex.Message;
            }
            NotifyChanged("Sql");
            NotifyChanged("OutputColumns");
            NotifyChanged("IsGrouped");
            foreach (var table in Tables)
            {
                table.AfterRecompute();
                table.RefreshData();
            }
            Designer.ModifiedSubquery(this);
        }

        QueryComputedModel Recompute()
        {
            _recomputing = true;
            try
            {
                _computed = new QueryComputedModel(this);
            }
            finally
            {
                _recomputing = false;
            }
            return _computed;
        }

        /// <summary>
        /// Keeps Parameters in step with the @names used in filters, join and group filters and
        /// conditions; parameters no longer used and never given a value are dropped.
        /// </summary>
        public void AnalyseParameters()
        {
            var texts = new List<string>();
            foreach (var col in AllColumns)
            {
                texts.Add(col.Filter);
                texts.Add(col.JoinConditionFilter);
                texts.Add(col.GroupFilter);
                texts.Add(col.UpdateExpression);
            }
            CollectConditionTexts(Condition, texts);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var text in texts.Where(x => !String.IsNullOrEmpty(x)))
                foreach (Match m in Regex.Matches(text, @"@(\w+)"))
                    used.Add(m.Groups[1].Value);
            foreach (var par in Parameters.Parameters.ToList())
                if (!used.Contains(par.Name) && !par.IsSomthingAssigned)
                    Parameters.RemoveParameter(par);
            foreach (var name in used)
                if (!Parameters.Parameters.Any(x => String.Compare(x.Name, name, StringComparison.OrdinalIgnoreCase) == 0))
                    Parameters.AddParameter(new DesignerParameter { Name = name });
        }

        static void CollectConditionTexts(QueryDesignCondition cond, List<string> texts)
        {
            texts.Add(cond.LeftExpr);
            texts.Add(cond.RightExpr1);
            texts.Add(cond.RightExpr2);
            foreach (var child in cond.Conditions)
                CollectConditionTexts(child, texts);
        }

        public bool CheckQueryValidity(Action<string> logError)
        {
            bool ok = true;
            Action<string> error = msg => { logError(msg); ok = false; };
            var tables = Tables;
            if (!tables.Any())
                error("Query has no tables");
            foreach (var col in AllColumns.Where(x => x.IsFilterError))
                error("Error in filter of column " + col.FullDesignerName + ": " + col.Filter);
            if ((IsUpdate || IsDelete) && tables.Count > 1 && !tables.Any(x => x.IsPrimaryTable))
                error("Please choose primary table (the table to " + (IsUpdate ? "update" : "delete from") + ")");
            if (IsUpdate && !AllColumns.Any(x => x.HasUpdateExpression && (x.Table.IsPrimaryTable || tables.Count == 1)))
                error("No update expression is set for columns of primary table");
            if ((IsInsertIntoNew || IsInsertIntoExisting) && String.IsNullOrWhiteSpace(TargetTableName))
                error("Target table is not set");
            if (IsInsertIntoExisting && !AllColumns.Any(x => !String.IsNullOrEmpty(x.TargetColumn)))
                error("No target column is set");
            return ok;
        }

        public void Close()
        {
            foreach (var table in Tables)
                table.CloseData();
            foreach (var result in Results)
                result.RowsModel.Close();
            Results.Clear();
        }

        #endregion

        #region SQL generation

        /// <summary>
        /// SQL of the whole command; with forExecution the parameters are declared first and
        /// TopRecords limits a SELECT.
        /// </summary>
        public QueryDesignSqlText GetSql(bool forExecution)
        {
            var res = new QueryDesignSqlText(Designer);
            Recompute();
            if (forExecution)
            {
                foreach (var par in Parameters.Parameters)
                    res.AddInitVars(par.GenSql);
            }
            int? top = forExecution && TopRecords > 0 ? TopRecords : (int?)null;
            switch (QueryType)
            {
                case QueryDesignType.Select:
                    {
                        var select = BuildSelect(top, true);
                        res.AddBody(select.GenSql);
                    }
                    break;
                case QueryDesignType.InsertIntoNew:
                    {
                        var select = BuildSelect(null, false);
                        var target = ParseTargetTable();
                        res.AddBody(dmp =>
                        {
                            dmp.Put("^select * ^into %f ^from (", target);
                            select.GenSql(dmp);
                            dmp.Put(") src");
                        });
                    }
                    break;
                case QueryDesignType.InsertIntoExisting:
                    {
                        var cols = AllColumns.Where(x => !String.IsNullOrEmpty(x.TargetColumn)).OrderBy(x => x.ColumnIndex).ToList();
                        var select = new DmlfSelect();
                        FillFromAndWhere(select);
                        foreach (var col in cols)
                            select.Columns.Add(new DmlfResultField { Expr = col.CreateResultExpression() });
                        AddGroupBy(select);
                        var insert = new DmlfInsertSelect { TargetTable = ParseTargetTable(), TargetColumns = cols.Select(x => x.TargetColumn).ToList(), Select = select };
                        res.AddBody(insert.GenSql);
                    }
                    break;
                case QueryDesignType.Update:
                    {
                        var update = new DmlfUpdate();
                        FillFromAndWhere(update);
                        var primary = GetPrimaryTable();
                        update.UpdateTarget = GetTargetSource(primary);
                        foreach (var col in primary.Columns.Where(x => !String.IsNullOrEmpty(x.UpdateExpression)))
                            update.Columns.Add(new DmlfUpdateField { TargetColumn = col.ColumnName, Expr = new DmlfSqlValueExpression { Value = col.UpdateExpression } });
                        res.AddBody(update.GenSql);
                    }
                    break;
                case QueryDesignType.Delete:
                    {
                        var delete = new DmlfDelete();
                        FillFromAndWhere(delete);
                        delete.DeleteTarget = GetTargetSource(GetPrimaryTable());
                        res.AddBody(delete.GenSql);
                    }
                    break;
            }
            return res;
        }

        /// <summary>
        /// The FROM source of the table when it was written, so the command refers to that very
        /// source.
        /// </summary>
        DmlfSource GetTargetSource(QueryDesignTable table)
        {
            DmlfSource res;
            if (table.Computed != null && _sources.TryGetValue(table.Computed, out res))
                return res;
            return table.CreateSource();
        }

        NameWithSchema ParseTargetTable()
        {
            return NameWithSchema.Parse(TargetTableName?.Trim()) ?? new NameWithSchema("");
        }

        QueryDesignTable GetPrimaryTable()
        {
            var tables = Tables;
            return tables.FirstOrDefault(x => x.IsPrimaryTable) ?? _computed.Components.FirstOrDefault()?.PrimaryTable?.BasedOn ?? tables.First();
        }

        /// <summary>
        /// The SELECT of this query as a source of another one; sorted only when limited by
        /// topRecords (SQL Server refuses ORDER BY in a derived table without TOP).
        /// </summary>
        public DmlfSelect CreateSelect(int? topRecords)
        {
            Recompute();
            return BuildSelect(topRecords, topRecords != null);
        }

        DmlfSelect BuildSelect(int? topRecords, bool sorted)
        {
            var select = new DmlfSelect();
            FillFromAndWhere(select);
            var output = OutputColumns;
            var groupFiltered = output.Where(x => !String.IsNullOrWhiteSpace(x.GroupFilter)).ToList();
            foreach (var col in output)
            {
                var lc = col.Computed?.Table.LogicalComponent;
                DmlfExpression expr;
                if (lc == null || lc.ParentComponent == null)
                    expr = col.CreateResultExpression();
                else if (IsTop1Component(lc))
                    expr = CreateTop1Expression(col, lc);
                else
                    continue; // columns of EXISTS components have no row in the result
                bool alias = !String.IsNullOrEmpty(col.Alias) || col.IsAggregate || col.AliasMustBeUsed || groupFiltered.Any() || expr is DmlfSubSelectExpression;
                select.Columns.Add(new DmlfResultField { Expr = expr, Alias = alias ? col.ColumnAlias : null });
            }
            if (!select.Columns.Any())
                select.SelectAll = true;
            AddGroupBy(select);

            var sortCols = SortedColumns().Where(x => x.Computed == null || x.Computed.Table.LogicalComponent.ParentComponent == null).ToList();
            if (!groupFiltered.Any())
            {
                select.TopRecords = topRecords;
                if (sorted && sortCols.Any())
                    select.OrderBy = CreateOrderBy(sortCols, x => x.IsAggregate ? x.CreateResultExpression() : x.CreateExpression());
                return select;
            }

            // Filters on grouped results: the grouped query becomes a derived table "grp", filtered
            // and sorted by its output names.
            var grp = new DmlfSource { SubQuery = select, Alias = "grp" };
            var outer = new DmlfSelect { SelectAll = true, TopRecords = topRecords };
            outer.From.Add(new DmlfFromItem { Source = grp });
            Func<QueryDesignColumn, DmlfExpression> grpColumn = x => new DmlfColumnRefExpression { Column = new DmlfColumnRef { ColumnName = x.ColumnAlias, Source = grp } };
            foreach (var col in groupFiltered)
            {
                var cond = FilterParserTool.ParseFilterExpression(col.IsAggregate && col.Aggregate.StartsWith("COUNT") ? new DbShell.Driver.Common.CommonTypeSystem.DbTypeInt() : col.CommonType, grpColumn(col), col.GroupFilter);
                if (cond != null)
                    outer.AddAndCondition(cond);
            }
            var outputSort = sortCols.Where(x => x.IsOutput).ToList();
            if (sorted && outputSort.Any())
                outer.OrderBy = CreateOrderBy(outputSort, grpColumn);
            return outer;
        }

        static DmlfSortOrderCollection CreateOrderBy(List<QueryDesignColumn> cols, Func<QueryDesignColumn, DmlfExpression> expr)
        {
            var res = new DmlfSortOrderCollection();
            foreach (var col in cols)
                res.Add(new DmlfSortOrderItem { Expr = expr(col), OrderType = col.SortOrder < 0 ? DmlfSortOrderType.Descending : DmlfSortOrderType.Ascending });
            return res;
        }

        void AddGroupBy(DmlfSelect select)
        {
            var cols = AllColumns;
            if (!cols.Any(x => x.IsGrouped || x.IsAggregate))
                return;
            select.GroupBy = new DmlfGroupByCollection();
            foreach (var col in cols.Where(x => x.IsGrouped))
                select.GroupBy.Add(new DmlfGroupByItem { Expr = col.CreateExpression() });
        }

        static bool IsTop1Component(QueryComputedLogicalComponent lc)
        {
            var type = lc.ParentReference?.BasedOn?.JoinType;
            return type == QueryDesignReferenceType.Left1 || type == QueryDesignReferenceType.Inner1;
        }

        /// <summary>
        /// Output column of a TOP 1 join: a correlated subselect returning the first matching row's
        /// value, in the order of the component's sorted columns.
        /// </summary>
        DmlfExpression CreateTop1Expression(QueryDesignColumn col, QueryComputedLogicalComponent lc)
        {
            var sub = new DmlfSelect { TopRecords = 1 };
            FillComponent(sub, lc, true);
            sub.Columns.Add(new DmlfResultField { Expr = col.CreateResultExpression() });
            var sortCols = SortedColumns().Where(x => x.Computed != null && x.Computed.Table.LogicalComponent == lc).ToList();
            if (sortCols.Any())
                sub.OrderBy = CreateOrderBy(sortCols, x => x.CreateExpression());
            return new DmlfSubSelectExpression { Select = sub };
        }

        /// <summary>
        /// FROM and WHERE of the whole query: every group of joined tables is one FROM item; joins
        /// between groups and the condition tree go to WHERE.
        /// </summary>
        void FillFromAndWhere(DmlfCommandBase cmd)
        {
            _sources.Clear();
            foreach (var component in _computed.Components)
            {
                if (component.PrimaryLogicalComponent != null)
                    FillComponent(cmd, component.PrimaryLogicalComponent, false);
            }
            foreach (var col in _computed.Columns.Where(x => x.ConditionType == QueryComputedColumnConditionType.Join && GetConditionPlace(x) == null))
                cmd.AddAndCondition(CreateColumnCondition(col));
            var where = Condition.CreateSqlCondition();
            if (where != null)
                cmd.AddAndCondition(where);
        }

        /// <summary>
        /// Writes the FROM item and WHERE conditions of one logical component into cmd: its tables
        /// joined along their parent references, the column filters, EXISTS / NOT EXISTS for child
        /// components, and, with withParentReference, the correlation to the parent component.
        /// </summary>
        public void CreateLogicalComponentFromWhere(DmlfSelect select, QueryComputedLogicalComponent component, bool withParentReference)
        {
            FillComponent(select, component, withParentReference);
        }

        void FillComponent(DmlfCommandBase cmd, QueryComputedLogicalComponent lc, bool withParentReference)
        {
            var emitted = new HashSet<QueryComputedColumn>();
            var from = new DmlfFromItem { Source = CreateSource(lc.PrimaryTable) };
            cmd.From.Add(from);
            foreach (var table in lc.Tables.Skip(1))
            {
                var relation = new DmlfRelation { Reference = CreateSource(table), JoinType = GetJoinType(table) };
                foreach (var pair in table.ParentReference.Columns)
                {
                    relation.Conditions.Add(CreateColumnCondition(pair.ColWithFilter));
                    emitted.Add(pair.ColWithFilter);
                }
                from.Relations.Add(relation);
            }

            var parentPairs = new List<QueryComputedPair>();
            if (lc.ParentReference != null)
                parentPairs.AddRange(lc.ParentReference.Columns);
            parentPairs.AddRange(lc.ReferencesToParent.SelectMany(x => x.Columns));
            foreach (var pair in parentPairs)
            {
                if (withParentReference)
                    cmd.AddAndCondition(CreateColumnCondition(pair.ColWithFilter));
                emitted.Add(pair.ColWithFilter);
            }

            foreach (var pair in lc.Tables.SelectMany(x => x.AdditionalReferences).SelectMany(x => x.Columns))
            {
                if (emitted.Add(pair.ColWithFilter))
                    cmd.AddAndCondition(CreateColumnCondition(pair.ColWithFilter));
            }

            foreach (var col in lc.Tables.SelectMany(x => x.Columns))
            {
                if (col.ConditionType != QueryComputedColumnConditionType.Join && col.BasedOn.FilterAndJoinCondition != null)
                    cmd.AddAndCondition(CreateColumnCondition(col));
            }
            // Join conditions not covered above (e.g. a join to a component above the parent)
            foreach (var col in (_computed ?? Recompute()).Columns.Where(x => x.ConditionType == QueryComputedColumnConditionType.Join && !emitted.Contains(x) && GetConditionPlace(x) == lc))
                cmd.AddAndCondition(CreateColumnCondition(col));

            foreach (var child in lc.ChildComponents)
            {
                var type = child.ParentReference?.BasedOn?.JoinType;
                if (type == QueryDesignReferenceType.Left1)
                    continue;
                var sub = new DmlfSelect { SelectAll = true };
                FillComponent(sub, child, true);
                cmd.AddAndCondition(type == QueryDesignReferenceType.WhereNotExist ? new DmlfNotExistCondition { Select = sub } : new DmlfExistCondition { Select = sub });
            }
        }

        DmlfSource CreateSource(QueryComputedTable table)
        {
            var source = table.BasedOn.CreateSource();
            _sources[table] = source;
            return source;
        }

        /// <summary>
        /// LEFT and RIGHT keep the designer link's first table; when that table is the one being
        /// joined, the direction is swapped.
        /// </summary>
        static DmlfJoinType GetJoinType(QueryComputedTable table)
        {
            var reference = table.ParentReference.BasedOn;
            if (reference == null)
                return DmlfJoinType.Inner;
            var res = reference.DmlfJoinType;
            if (reference.Table1 == table.BasedOn)
            {
                if (res == DmlfJoinType.Left)
                    return DmlfJoinType.Right;
                if (res == DmlfJoinType.Right)
                    return DmlfJoinType.Left;
            }
            return res;
        }

        /// <summary>
        /// The logical component where a join condition between two columns belongs: the deeper of
        /// the two components when one contains the other, otherwise null (top-level WHERE).
        /// </summary>
        static QueryComputedLogicalComponent GetConditionPlace(QueryComputedColumn col)
        {
            var a = col.Table.LogicalComponent;
            var b = col.JoinColumn?.Table.LogicalComponent ?? a;
            if (IsAncestorOrSelf(a, b))
                return b;
            if (IsAncestorOrSelf(b, a))
                return a;
            return null;
        }

        static bool IsAncestorOrSelf(QueryComputedLogicalComponent ancestor, QueryComputedLogicalComponent component)
        {
            for (var c = component; c != null; c = c.ParentComponent)
                if (c == ancestor)
                    return true;
            return false;
        }

        /// <summary>
        /// The column's join condition and filter, parsed on the column's expression; the column's
        /// own parsed conditions are cached with a placeholder for it and stay untouched.
        /// </summary>
        static DmlfConditionBase CreateColumnCondition(QueryComputedColumn col)
        {
            var column = col.BasedOn;
            var expr = column.CreateExpression();
            var join = String.IsNullOrEmpty(column.JoinConditionFilter) ? null : FilterParserTool.ParseFilterExpression(column.CommonType, expr, column.JoinConditionFilter);
            var filter = column.ParseFilter(expr);
            if (join == null || filter == null)
                return join ?? filter;
            var and = new DmlfAndCondition();
            and.Conditions.Add(join);
            and.Conditions.Add(filter);
            return and;
        }

        #endregion

        #region XML

        public override void SaveToXml(XmlElement xml)
        {
            base.SaveToXml(xml);
            Condition.SaveToXml(xml.AddChild("WhereCondition"));
            Parameters.SaveToXml(xml.AddChild("Parameters"));
        }

        public override void LoadFromXml(XmlElement xml)
        {
            DenyChangeSql++;
            try
            {
                Items.Clear();
                base.LoadFromXml(xml);
                Condition = new QueryDesignCondition(this, null);
                var cond = xml.SelectSingleNode("WhereCondition") as XmlElement;
                if (cond != null)
                    Condition.LoadFromXml(cond);
                NotifyChanged("Condition");
                Parameters.Parameters = new List<DesignerParameter>();
                var pars = xml.SelectSingleNode("Parameters") as XmlElement;
                if (pars != null)
                    Parameters.LoadFromXml(pars);
            }
            finally
            {
                DenyChangeSql--;
            }
            ChangedSql();
        }

        #endregion
    }
}
