/*
 * Models one source placed on a query designer subquery: a database table or view, a portable view
 * script item, or another subquery of the same designer. FillFromDatabase resolves the source
 * against the connection's structure and rebuilds Columns from it. CreateSource turns the same
 * settings into a DmlfSource for SQL generation. Changing the alias or item name snapshots every
 * column's SQL name across the parent's tables before and after the change, so the parent can
 * rewrite references. The table also lazily hosts a data grid model that keeps its filters on the
 * columns and limits its rows with an EXISTS subquery built from the parent's WHERE logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Utility;
using System.Xml;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using System.Windows.Input;
using TeldaVan.Core.Utility.Injecting;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.DesignerTools;
using TeldaVan.Core.AppObjects;
using System.IO;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common;
using DbShell.Common;
using DbShell.Core;
using TeldaVan.Core.Project;
using TeldaVan.Core.GridView;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.QueryDesign
{
    /// <summary>
    /// Implements IFilterStorage so the embedded grid reads and writes its column filters through
    /// the QueryDesignColumn objects.
    /// </summary>
    public class QueryDesignTable: DesignerTableBase, IFilterStorage
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public enum QueryDesignObjectType
        {
            Table, View, PortableView, Subquery
        }

        /// <summary>
        /// Set by FillFromDatabase. It is null when the connection has no structure. The grid
        /// filter code reads its PrimaryKey directly.
        /// </summary>
        public TableInfo Structure;
        public TableDataAppObject AppObject;
        /// <summary>
        /// Its LogicalComponent supplies the conditions copied into the EXISTS subquery that
        /// filters the data grid.
        /// </summary>
        public QueryComputedTable Computed;

        public QueryDesignSubqueryModel Parent { get; private set; }
        public override DesignerViewModelBase DesignerBase { get { return Parent; } }
        [XmlElem]
        public NameWithSchema FullName { get; set; }
        [XmlElem]
        public QueryDesignObjectType ObjectType { get; set; }

        /// <summary>
        /// The ItemName setter raises the alias notifications because the display names fall back
        /// to ItemName when no alias is set.
        /// </summary>
        private string _itemName;
        [XmlElem]
        public string ItemName { get { return _itemName; } set { _itemName = value; NotifyChangedTableAlias(); } }
        /// <summary>
        /// Set by RefreshData while the data tab is hidden. TabIndex performs the deferred reload
        /// when it becomes 1.
        /// </summary>
        bool _reloadNeeded = false;

        private TableDataViewModelBase _dataModel;

        public override void Modify()
        {
            Parent.Modify();
        }
        
        /// <summary>
        /// Returns a fresh copy on each read, so adding to the result does not change Columns.
        /// </summary>
        public override List<DesignerColumnBase> ColumnsBase { get { return new List<DesignerColumnBase>(Columns); } }

        public List<QueryDesignColumn> Columns { get; private set; }
        /// <summary>
        /// Re-evaluated on every read against SearchText. FilterCollection updates the text and
        /// raises the change.
        /// </summary>
        public List<QueryDesignColumn> QuickSearchColumns { get { return Columns.Where(x => AppObjects.AppObject.QuickSearchTest(SearchText, x.ColumnName)).ToList(); } }
        public string SearchText { get; set; }

        public ICommand SearchCommand { get; private set; }
        public ICommand CheckAllColumnsCommand { get; private set; }
        public ICommand UpdateThisTableCommand { get; private set; }
        public ICommand DeleteThisTableCommand { get; private set; }
        public ICommand SetPrimaryTableCommand { get; private set; }

        [XmlSubElem]
        public LinkedDatabaseInfo LinkedInfo { get; set; }

        /// <summary>
        /// Subquery and portable view entries carry no FullName, so ItemName is used for them.
        /// </summary>
        public string TableName
        {
            get
            {
                return FullName == null ? ItemName : FullName.ToString();
            }
        }

        public string TableDisplayName
        {
            get
            {
                return TableAlias ?? TableName;
            }
        }

        private string _tableAlias;
        [XmlElem]
        public string TableAlias
        {
            get
            {
                return _tableAlias;
            }
            set
            {
                _tableAlias = value;
                NotifyChangedTableAlias();
            }
        }

        /// <summary>
        /// Called from both the ItemName and TableAlias setters, because TableDisplayName and
        /// AliasText are derived from either.
        /// </summary>
        void NotifyChangedTableAlias()
        {
            NotifyChanged("TableAlias");
            NotifyChanged("TableDisplayName");
            NotifyChanged("AliasText");
        }

        /// <summary>
        /// Only null counts as unset here. An empty alias is shown as an empty string.
        /// </summary>
        public string AliasText
        {
            get
            {
                return TableAlias == null ? "(not set)" : TableAlias;
            }
        }

        /// <summary>
        /// Unlike TableDisplayName, an empty alias is treated as missing here and falls through to
        /// FullName or ItemName.
        /// </summary>
        public string NameOrAlias
        {
            get
            {
                return !String.IsNullOrEmpty(_tableAlias) ? _tableAlias : FullName == null ? ItemName : FullName.ToString();
            }
        }

        public string FullSqlName
        {
            get
            {
                // Example: with no alias and FullName dbo.Orders this yields the quoted schema and
                // name joined by a dot; a table with no schema (a local DB's) yields the name alone.
                return !String.IsNullOrEmpty(_tableAlias) ? QueryDesignViewModel.QuoteIdent(_tableAlias) : FullName == null ? QueryDesignViewModel.QuoteIdent(ItemName) : (String.IsNullOrEmpty(FullName.Schema) ? "" : QueryDesignViewModel.QuoteIdent(FullName.Schema) + ".") + QueryDesignViewModel.QuoteIdent(FullName.Name);
            }
        }

        bool _isPrimaryTable;
        [XmlElem]
        public bool IsPrimaryTable
        {
            get
            {
                return _isPrimaryTable;
            }
            set
            {
                _isPrimaryTable = value;
                NotifyChanged("IsPrimaryTable");
            }
        }

        /// <summary>
        /// Acts only on a subquery entry whose ItemName equals the old name. It updates ItemName
        /// rather than the alias, and existing column references are remapped through
        /// SetTableAlias.
        /// </summary>
        public void RenamedSubquery(string oldname, string newname)
        {
            if (ObjectType != QueryDesignObjectType.Subquery)
                return;
            if (ItemName != oldname)
                return;
            SetTableAlias(newname, true);
        }

        /// <summary>
        /// Refreshes the header colour and lets each column react to the new primary table or query
        /// type.
        /// </summary>
        internal void OnChangePrimaryTableOrQueryType()
        {
            NotifyChanged("HeaderColor");
            foreach (var col in Columns)
                col.OnChangePrimaryTableOrQueryType();
        }

        /// <summary>
        /// For the primary table, a delete query gives Red and an update gives Green. Delete is
        /// checked first. Every other table gets #8080FF.
        /// </summary>
        public override String HeaderColor
        {
            get
            {
                if (IsPrimaryTable)
                {
                    if (Parent.IsDelete)
                        return "Red";
                    if (Parent.IsUpdate)
                        return "Green";
                }
                return "#8080FF";
            }
        }

        private double _dataWidth = 300;
        private double _dataHeight = 300;

        /// <summary>
        /// ObjectType starts as Table until persisted settings assign it. The check-all command
        /// checks columns when its parameter's text is "1" and unchecks them otherwise.
        /// </summary>
        public QueryDesignTable(QueryDesignSubqueryModel parent)
        {
            Parent = parent;
            Columns = new List<QueryDesignColumn>();
            CheckAllColumnsCommand = new RelayCommand(o => ChackAllColumns(o.ToString() == "1"));
            UpdateThisTableCommand = new RelayCommand(o => UpdateThisTable());
            DeleteThisTableCommand = new RelayCommand(o => DeleteThisTable());
            SetPrimaryTableCommand = new RelayCommand(o => SetPrimaryTable());
            ObjectType = QueryDesignObjectType.Table;
            SearchCommand = new RelayCommand((o) => FilterCollection(o.ToString()));
        }

        private void FilterCollection(string text)
        {
            SearchText = text;
            NotifyChanged("QuickSearchColumns");
        }

        /// <summary>
        /// The prompt defaults to the current alias or the table name. A null answer means the
        /// dialog was cancelled. Aliases the parent reports as used are rejected with an error.
        /// </summary>
        protected override void ChangeTableAlias()
        {
            var newalias = Dialog.InputBox("Type new table alias", TableAlias ?? FullName.Name);
            if (newalias == null)
                return;
            if (!Parent.AcceptableAlias(newalias))
            {
                Dialog.Error("Alias is already used, please choose different one");
                return;
            }
            SetTableAlias(newalias);
        }

        /// <summary>
        /// DenyChangeSql is raised so the parent does not regenerate SQL while names are in flux.
        /// The finally block restores the counter even if remapping throws.
        /// </summary>
        void SetTableAlias(string value, bool isItemName = false)
        {
            Parent.DenyChangeSql++;
            try
            {
                // Columns of every table in the parent are snapshotted, keyed by column object, so
                // their SQL names before and after the change can be paired.
                var cols = new List<QueryDesignColumn>(Parent.Tables.SelectMany(x => x.Columns));
                var origcols = cols.Select(x => new { x, nm = x.FullSqlName }).ToDictionary(x => x.x, x => x.nm);
                if (isItemName)
                    ItemName = value;
                else
                    TableAlias = value;
                var newcols = cols.Select(x => new { x, nm = x.FullSqlName }).ToDictionary(x => x.x, x => x.nm);

                var mapping = new Dictionary<string, string>();

                // Each old SQL name maps to the new name of the same column. For example, with
                // alias o renamed to ord, this table's names change from the o prefix to the ord
                // prefix. Other tables' columns map to themselves.
                foreach (var col in origcols)
                {
                    mapping[col.Value] = newcols[col.Key];
                }

                Parent.MapNames(mapping);
            }
            finally
            {
                Parent.DenyChangeSql--;
            }

            // These run only after the counter is released, so the SQL is regenerated once with
            // the remapped names.
            Parent.Modify();
            Parent.ChangedSql();
            Parent.NotifyChanged("Columns");
        }

        private void SetPrimaryTable()
        {
            Parent.SetPrimaryTable(this);
        }

        /// <summary>
        /// Makes this the primary table first and then switches the parent to a delete query.
        /// UpdateThisTable does the same for an update.
        /// </summary>
        void DeleteThisTable()
        {
            SetPrimaryTable();
            Parent.QueryType = QueryDesignType.Delete;
        }

        void UpdateThisTable()
        {
            SetPrimaryTable();
            Parent.QueryType = QueryDesignType.Update;
        }

        void ChackAllColumns(bool isChecked)
        {
            foreach (var col in Columns)
                col.IsOutput = isChecked;
        }

        public string ObjectTypeText
        {
            get
            {
                return ObjectType.ToString();
            }
        }

        /// <summary>
        /// Looked up by name among the designer's subqueries. It is null for other object types or
        /// when no subquery has that name.
        /// </summary>
        QueryDesignSubqueryModel ReferencedSubquery
        {
            get
            {
                return ObjectType == QueryDesignObjectType.Subquery ? Parent.Designer.Subqueries.FirstOrDefault(x => x.Name == ItemName) : null;
            }
        }

        /// <summary>
        /// Uses SingleDatabase when the designer has one. Otherwise the designer connection is
        /// redirected through LinkedInfo, and only then is connitem set on the app object. Any
        /// exception is logged, and Columns may be left partly filled.
        /// </summary>
        public override void FillFromDatabase()
        {
            try
            {
                Columns.Clear();
                var connection = Parent.Designer.SingleDatabase;
                DatabaseProjectItem connitem = null;
                if (connection == null)
                {
                    connection = Parent.Designer.GetDatabaseConnection();
                    connection = ((DatabaseConnection)connection).GetLinkedConnection(LinkedInfo);
                    connitem = ((DatabaseConnection)connection).Item;
                }
                var database = connection.Structure;
                // AppObject stays null for subqueries and for portable views whose script item or
                // result info is missing.
                AppObject = null;
                if (database == null)
                    Structure = null;
                else
                    switch (ObjectType)
                    {
                        case QueryDesignTable.QueryDesignObjectType.Table:
                            Structure = database.GetTable(FullName);
                            AppObject = new TableAppObject(Structure) { Connection = connitem };
                            break;
                        case QueryDesignTable.QueryDesignObjectType.View:
                            var viewinfo = database.GetView(FullName);
                            Structure = viewinfo.QueryInfo.ToTableInfo(false);
                            AppObject = new ViewAppObject(viewinfo) { Connection = connitem };
                            break;
                        case QueryDesignTable.QueryDesignObjectType.PortableView:
                            // Looked up among the project's items by ItemName. Structure and
                            // AppObject are assigned only when the item exposes a portable view
                            // with result info.
                            var pv = DatabaseProject.Instance.Items[ItemName] as SqlScriptProjectItem;
                            if (pv != null)
                            {
                                var pvo = pv.AsPortableView;
                                if (pvo != null)
                                    if (pvo.ResultInfo != null)
                                    {
                                        AppObject = pvo;
                                        Structure = pvo.ResultInfo.ToTableInfo(false);
                                    }
                            }
                            break;
                        case QueryDesignObjectType.Subquery:
                            {
                                var subquery = ReferencedSubquery;
                                // Builds a structure on the fly from the subquery's output
                                // columns, named by their ColumnAlias. It stays empty when the
                                // subquery is not found.
                                Structure = new TableInfo(null);
                                if (subquery != null)
                                {
                                    foreach (var query in subquery.OutputColumns)
                                    {
                                        Structure.Columns.Add(new ColumnInfo(Structure) { Name = query.ColumnAlias, CommonType = query.CommonType });
                                    }
                                }
                            }
                            break;
                    }
                // Each structure column becomes one QueryDesignColumn, in structure order.
                if (Structure != null)
                {
                    foreach (var col in Structure.Columns)
                    {
                        Columns.Add(new QueryDesignColumn(this, col));
                    }
                }
                NotifyChanged("Exists");
                NotifyChanged("QuickSearchColumns");
            }
            catch (Exception ex)
            {
                _log.Error("DBSH-00205 Error filling columns", ex);
            }
        }

        /// <summary>
        /// Returns false when this table does not reference the changed subquery. Otherwise it
        /// round-trips its own state through an XML document so it is rebuilt from its persisted
        /// settings.
        /// </summary>
        public bool ModifiedSubquery(QueryDesignSubqueryModel subquery)
        {
            if (ReferencedSubquery != subquery)
                return false;
            XmlDocument doc = XmlTool.CreateDocument("root");
            SaveToXml(doc.DocumentElement);
            LoadFromXml(doc.DocumentElement);
            return true;
        }

        /// <summary>
        /// Portable views become a text subquery and subqueries become a nested select. Everything
        /// else, including a subquery whose name no longer resolves, becomes a plain table or view
        /// reference.
        /// </summary>
        public DmlfSource CreateSource()
        {
            // The alias defaults to the item name without extension; for example,
            // "reports/sales.sql" gives "sales". The script content is used with a newline
            // appended.
            if (ObjectType == QueryDesignObjectType.PortableView)
                return new DmlfSource { Alias = TableAlias ?? Path.GetFileNameWithoutExtension(ItemName), SubQueryString = ((PortableViewAppObject)AppObject).Item.Content + "\n" };
            if (ObjectType == QueryDesignObjectType.Subquery)
            {
                var subquery = ReferencedSubquery;
                if (subquery != null)
                    return new DmlfSource { Alias = TableAlias ?? ItemName, SubQuery = subquery.CreateSelect(null) };
            }
            // An empty alias is sent as null. LinkedInfo falls back to the designer's own when
            // this table has none.
            return new DmlfSource { TableOrView = FullName, Alias = String.IsNullOrEmpty(TableAlias) ? null : TableAlias, LinkedInfo = LinkedInfo ?? Parent.Designer.LinkedInfo };
        }

        private int _tabIndex;

        /// <summary>
        /// Index 1 is the data tab. Switching to it performs any reload that RefreshData deferred.
        /// A message asks for designer references to be re-placed because the size limits change.
        /// </summary>
        [XmlElem]
        public int TabIndex
        {
            get
            {
                return _tabIndex;
            }
            set
            {
                _tabIndex = value;
                NotifyChanged("TabIndex");
                NotifyChanged("DataTabVisible");
                if (_reloadNeeded && _tabIndex == 1)
                {
                    _dataModel?.ReloadData(true);
                    _reloadNeeded = false;
                }

                NotifyChanged("MinHeight");
                NotifyChanged("MaxHeight");
                NotifyChanged("MinWidth");
                NotifyChanged("MaxWidth");
                Parent.Modify();
                Messenger.Default.Send<PlaceDesignerReferencesMessage>(new PlaceDesignerReferencesMessage(Parent));
            }
        }

        [XmlElem]
        public double DataWidth
        {
            get
            {
                return _dataWidth;
            }
            set
            {
                _dataWidth = value;
                NotifyChanged("DataWidth");
                NotifyChanged("MinWidth");
                NotifyChanged("MaxWidth");
                Parent.Modify();
                Messenger.Default.Send<PlaceDesignerReferencesMessage>(new PlaceDesignerReferencesMessage(Parent));
            }
        }

        [XmlElem]
        public double DataHeight
        {
            get
            {
                return _dataHeight;
            }
            set
            {
                _dataHeight = value;
                NotifyChanged("DataHeight");
                NotifyChanged("MinHeight");
                NotifyChanged("MaxHeight");
                Parent.Modify();
                Messenger.Default.Send<PlaceDesignerReferencesMessage>(new PlaceDesignerReferencesMessage(Parent));
            }
        }

        /// <summary>
        /// With the data tab visible, min and max are both the data size, pinning the table to it.
        /// Otherwise width ranges from 0 to 300 and height from 0 to 400.
        /// </summary>
        public double MinWidth
        {
            get
            {
                return DataTabVisible ? DataWidth : 0;
            }
        }

        public double MaxWidth
        {
            get
            {
                return DataTabVisible ? DataWidth : 300;
            }
        }

        public double MinHeight
        {
            get
            {
                return DataTabVisible ? DataHeight : 0;
            }
        }

        public double MaxHeight
        {
            get
            {
                return DataTabVisible ? DataHeight : 400;
            }
        }

        /// <summary>
        /// Created on first read, and only when AppObject exists. It uses this table as filter
        /// storage and subscribes to its events. CloseData detaches it, so the next read creates a
        /// new one.
        /// </summary>
        public TableDataViewModelBase DataModel
        {
            get
            {
                if (_dataModel == null && AppObject != null)
                {
                    _dataModel = AppObject.CreateTableDataViewModel();
                    _dataModel.FilterStorage = this;
                    _dataModel.PostProcessSelect += _dataModel_PostProcessSelect;
                    _dataModel.FilterChanged += _dataModel_FilterChanged;
                    _dataModel.DisableColumnLayouts = true;
                    _dataModel.IsColumnManagerVisible = false;
                    _dataModel.DataConnection = Parent.Designer.SingleDatabase;
                    _dataModel.ConnectionModeOverride = Parent.Designer.ConnectionModeOverride;
                    _dataModel.ChangeSetClient = Parent.Designer.ChangeSetClient;
                    _dataModel.Redisplay();
                }
                return _dataModel;
            }
        }

        private void _dataModel_FilterChanged(object sender, EventArgs e)
        {
            Parent.ChangedSql();
            NotifyChanged("HasFilters");
        }

        /// <summary>
        /// Restricts grid rows to those satisfying the parent's WHERE logic. It adds an EXISTS
        /// subquery correlated with the row by primary key equality. Tables without a primary key
        /// are left unfiltered.
        /// </summary>
        private void _dataModel_PostProcessSelect(DmlfSelect obj)
        {
            if (Structure.PrimaryKey == null)
                return;

            var subsel = new DmlfSelect();
            Parent.CreateLogicalComponentFromWhere(subsel, Computed.LogicalComponent, false);
            subsel.SelectAll = true;
            var exists = new DmlfExistCondition() { Select = subsel };

            foreach (var col in Structure.PrimaryKey.Columns)
            {
                var qc = Columns.FirstOrDefault(x => x.ColumnName == col.Name);
                // The left side is the grid row's base column. The right side is the designer
                // column's expression inside the subquery.
                subsel.AddAndCondition(new DmlfEqualCondition() { LeftExpr = new DmlfColumnRefExpression() { Column = DmlfColumnRef.GetBaseColumn(col.Name) }, RightExpr = qc.CreateExpression() });
            }

            obj.AddAndCondition(exists);
        }

        /// <summary>
        /// Builds a standalone select of all columns with the same EXISTS filter as the grid and
        /// returns its generated script text. It returns null when there is no primary key.
        /// </summary>
        public ITabularDataSource CreateDbShellSource()
        {
            if (Structure.PrimaryKey == null)
                return null;

            var sel = new DmlfSelect();
            sel.From.Add(new DmlfFromItem() { Source = CreateSource() });
            // The source is always aliased "basetbl" here, whatever TableAlias holds.
            sel.From[0].Source.Alias = "basetbl";
            foreach (var col in Columns)
                sel.Columns.Add(DmlfResultField.BuildFromColumn(col.ColumnName));

            var subsel = new DmlfSelect();
            Parent.CreateLogicalComponentFromWhere(subsel, Computed.LogicalComponent, false);
            subsel.SelectAll = true;
            var exists = new DmlfExistCondition() { Select = subsel };
            foreach (var col in Structure.PrimaryKey.Columns)
            {
                var qc = Columns.FirstOrDefault(x => x.ColumnName == col.Name);
                subsel.AddAndCondition(new DmlfEqualCondition() { LeftExpr = new DmlfColumnRefExpression() { Column = DmlfColumnRef.GetBaseColumn(col.Name) }, RightExpr = qc.CreateExpression() });
            }
            sel.AddAndCondition(exists);

            var query = Parent.Designer.GenerateScript(sel.GenSql)  ;
            return new Query() { Text = query };
        }

        /// <summary>
        /// Closes the grid and detaches both handlers, so the old model no longer triggers SQL
        /// changes.
        /// </summary>
        public void CloseData()
        {
            if (_dataModel != null)
            {
                _dataModel.Close();
                _dataModel.PostProcessSelect -= _dataModel_PostProcessSelect;
                _dataModel.FilterChanged -= _dataModel_FilterChanged;
                _dataModel = null;
            }
        }

        /// <summary>
        /// Does nothing if the grid was never created. It reloads immediately when the data tab
        /// shows and otherwise defers the reload until TabIndex becomes 1.
        /// </summary>
        public void RefreshData()
        {
            if (_dataModel != null)
            {
                if (_tabIndex == 1)
                    _dataModel.ReloadData(true);
                else
                    _reloadNeeded = true;
            }
        }

        public override string ToString()
        {
            return FullSqlName;
        }

        /// <summary>
        /// Subqueries use a fixed designer icon. Other types take the app object's image, or none
        /// when AppObject is null.
        /// </summary>
        public string TableImage
        {
            get
            {
                return ObjectType == QueryDesignObjectType.Subquery ? "/Images/querydesign_small.png" : AppObject == null ? null : AppObject.Image;
            }
        }

        #region IFilterStorage

        /// <summary>
        /// Only the first part of the parsed column path is matched. Single throws when no column,
        /// or more than one, has that name.
        /// </summary>
        public string GetFilter(string column)
        {
            var colpath = StructuredIdentifier.Parse(column);
            return Columns.Single(x => x.ColumnName == colpath.First).Filter;
        }

        public void SetFilter(string column, string value)
        {
            var colpath = StructuredIdentifier.Parse(column);
            Columns.Single(x => x.ColumnName == colpath.First).Filter = value;
        }

        public bool HasFilters
        {
            get
            {
                return Columns.Any(x => x.HasFilter);
            }
        }

        public List<string> FilteredColumns
        {
            get
            {
                return Columns.Where(x => x.HasFilter).Select(x => x.ColumnName).ToList();
            }
        }

        /// <summary>
        /// Only columns that currently have a filter are reset to null.
        /// </summary>
        public void ClearFilter()
        {
            foreach (var col in Columns)
                if (col.HasFilter)
                    col.Filter = null;
        }
        #endregion

        public bool DataTabVisible { get { return _tabIndex == 1; } }

        /// <summary>
        /// Lets each column update itself after the parent recomputes.
        /// </summary>
        public void AfterRecompute()
        {
            foreach (var col in Columns)
            {
                col.AfterRecompute();
            }
        }

        /// <summary>
        /// Round-trips the table's persisted state through XML so it is rebuilt from its saved
        /// settings.
        /// </summary>
        public void ReloadFromDatabase()
        {
            XmlDocument doc = XmlTool.CreateDocument("Table");
            SaveToXml(doc.DocumentElement);
            LoadFromXml(doc.DocumentElement);
        }

        /// <summary>
        /// Used for names not found in the structure. The column is created from its name alone.
        /// </summary>
        protected override DesignerColumnBase AddNonExistingColumn(string name)
        {
            var col = new QueryDesignColumn(this, name);
            Columns.Add(col);
            return col;
        }

        /// <summary>
        /// The quoted alias, or the quoted schema and name, serves as the table's unique identity.
        /// </summary>
        public override string UniqueName => FullSqlName;
    }
}
