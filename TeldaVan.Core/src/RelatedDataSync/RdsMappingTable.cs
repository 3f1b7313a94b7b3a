/*
 * Models one target table in a related-data-sync mapping designer: its column mappings, alias,
 * group mode, lifetime settings, primary source link and additional filters, with change
 * notifications raised for the bound views. GetRdsTarget and GetRdsReferences turn this state into
 * DbShell sync objects. FillFromDatabase rebuilds the columns from the target database structure.
 * When the source or target flat table changes, FillFromDatabasePreserve saves the current
 * settings to XML, rebuilds the columns and loads the settings back. The source table is looked up
 * by name in DataSync.SourceTables and cached until SourceTableName changes or AfterLoadLink
 * clears it. LoadCompiledInfo fills read-only display strings from a compiled sync model and SQL
 * model, and a table without a Parent view model counts as flat sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TeldaVan.Core.DesignerTools;
using DbShell.Driver.Common.Utility;
using System.Windows.Input;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;

namespace TeldaVan.Core.RelatedDataSync
{
    /// <summary>
    /// Designer node for one target table; it overrides DesignerTableBase members such as
    /// UniqueName, HeaderColor, DesignerBase and ColumnsBase for the shared designer code.
    /// </summary>
    public class RdsMappingTable : DesignerTableBase
    {
        /// <summary>
        /// Null means no alias; the TableAlias setter turns blank input into null so that the ??
        /// fallbacks to the full table name apply.
        /// </summary>
        private string _tableAlias = null;

        /// <summary>
        /// FillFromDatabase assigns a new list here instead of clearing this one, then raises the
        /// Columns notification so that bindings pick up the new instance.
        /// </summary>
        public List<RdsMappingColumn> Columns { get; private set; } = new List<RdsMappingColumn>();

        /// <summary>
        /// Set by FillFromDatabase from the target structure; it is null when no target structure
        /// is loaded or the table is not found in it.
        /// </summary>
        public TableInfo Structure;
        private bool _materializeSource = false;
        public ICommand ClearPrimarySourceCommand { get; private set; }

        /// <summary>
        /// Per-table lifetime settings; GetRdsTarget, LifetimeInfoText and IsNonDefaultLifetime
        /// combine it with the step-level DataSync.LifetimeModel.
        /// </summary>
        [XmlSubElem]
        public RdsLifetimeModel LifetimeModel { get; private set; } = new RdsLifetimeModel(); // to be not null
        private RdsMappingColumn _selectedColumn;

        public RdsMappingTable()
        {
            // The command goes through the PrimarySource setter, so SourceTableName becomes null
            // and the cached source table is dropped too.
            ClearPrimarySourceCommand = new RelayCommand((p) => PrimarySource = null);
            // Gives the lifetime model a back-reference to the table it belongs to.
            LifetimeModel.OwnerTable = this;
        }

        public RdsMappingColumn SelectedColumn
        {
            get { return _selectedColumn; }
            set
            {
                _selectedColumn = value;
                NotifyChanged("SelectedColumn");
                // IsSelectedColumn is derived from SelectedColumn, so its binding must be told
                // about every selection change as well.
                NotifyChanged("IsSelectedColumn");
            }
        }

        public bool IsSelectedColumn
        {
            get { return SelectedColumn != null; }
        }


        /// <summary>
        /// Designer constructor; DataSync is read from the parent view model, so model must not be
        /// null.
        /// </summary>
        public RdsMappingTable(RdsMappingViewModel model)
            : this()
        {
            this.Parent = model;
            this.DataSync = Parent.DataSync;
        }

        /// <summary>
        /// Constructor without a parent view model, which makes IsFlatSync true.
        /// </summary>
        public RdsMappingTable(RelatedDataSyncStep dataSync)
            : this()
        {
            this.DataSync = dataSync;
        }

        public RdsMappingViewModel Parent
        {
            get;
            set;
        }

        public RelatedDataSyncStep DataSync
        {
            get;
            set;
        }



        /// <summary>
        /// True when the table has no parent view model. Flat sync enables automatic column
        /// detection in FillFromDatabase, and GetRdsReferences yields no references then.
        /// </summary>
        public bool IsFlatSync
        {
            get { return Parent == null; }
        }


        /// <summary>
        /// Comma-joined names of the key columns, e.g. key columns Id and Code give "Id,Code".
        /// </summary>
        public string KeyText
        {
            get
            {
                return Columns.Where(x => x.IsKey).Select(x => x.ColumnName).CreateDelimitedText(",");
            }
        }
        /// <summary>
        /// Each key column is shown with its source data, e.g. "Id (SrcId),Code (SrcCode)"; "---"
        /// when no column is a key.
        /// </summary>
        public string KeyInfoText
        {
            get
            {
                if (Columns.Any(x => x.IsKey))
                    return Columns.Where(x => x.IsKey).Select(x => string.Format("{0} ({1})", x.ColumnName, x.SourceData)).CreateDelimitedText(",");
                else
                    return "---";
            }
        }

        /// <summary>
        /// Same format as KeyInfoText, built over the restriction columns instead of the key
        /// columns.
        /// </summary>
        public string RestrictionInfoText
        {
            get
            {
                if (Columns.Any(x => x.IsRestriction))
                    return Columns.Where(x => x.IsRestriction).Select(x => string.Format("{0} ({1})", x.ColumnName, x.SourceData)).CreateDelimitedText(",");
                else
                    return "---";
            }
        }

        [XmlElem]
        public NameWithSchema FullName { get; set; }

        [XmlElem]
        public string TableAlias
        {
            get { return _tableAlias; }
            set
            {
                // Empty or whitespace-only input clears the alias instead of storing a blank one.
                if (String.IsNullOrWhiteSpace(value))
                {
                    _tableAlias = null;
                }
                else
                {
                    _tableAlias = value;
                }
                // Raises notifications for TableAlias and for the display texts that are built
                // from it.
                NotifyChangedTableAlias();
            }
        }

        /// <summary>
        /// Tables start included; excluded tables still produce a target, but one that changes no
        /// rows.
        /// </summary>
        private bool _includeInSynchronization = true;

        [XmlElem]
        public bool IncludeInSynchronization
        {
            get { return _includeInSynchronization; }
            set
            {
                _includeInSynchronization = value;
                NotifyChanged("IncludeInSynchronization");
                // HeaderColor and LifetimeInfoText both branch on this flag first, so their
                // bindings are refreshed here.
                NotifyChanged("HeaderColor");
                NotifyChanged("LifetimeInfoText");
            }
        }

        private DbShell.RelatedDataSync.TargetGroupMode _groupMode;

        [XmlElem]
        public DbShell.RelatedDataSync.TargetGroupMode GroupMode
        {
            get { return _groupMode; }
            set
            {
                _groupMode = value;
                NotifyChanged("GroupMode");
            }
        }

        /// <summary>
        /// Needs FullName to be set, as do TableDisplayName, UniqueName and NameInfoText.
        /// </summary>
        public string TableName
        {
            get { return FullName.ToString(); }
        }
        public string TableDisplayName
        {
            get { return TableAlias ?? TableName; }
        }

        /// <summary>
        /// The alias when set, else the full name. ChangeTableAlias checks Parent.AcceptableAlias
        /// before an alias is set, to keep these names distinct in the designer.
        /// </summary>
        public override string UniqueName
        {
            get { return TableAlias ?? FullName.ToString(); }
        }

        public List<string> TableColumnNames
        {
            get
            {
                return Columns.Select(x => x.ColumnName).ToList();
            }
        }

        public override DesignerViewModelBase DesignerBase
        {
            get { return Parent; }
        }

        public override List<DesignerColumnBase> ColumnsBase
        {
            get { return new List<DesignerColumnBase>(Columns); }
        }

        private void NotifyChangedTableAlias()
        {
            NotifyChanged("TableAlias");
            NotifyChanged("TableDisplayName");
            NotifyChanged("NameInfoText");
        }

        /// <summary>
        /// The input box is prefilled with the current alias or the bare table name. A null result
        /// ends without change. Parent must be set, since the alias is checked against it.
        /// </summary>
        protected override void ChangeTableAlias()
        {
            string s = Dialog.InputBox("Type new table alias", TableAlias ?? this.FullName.Name);
            if (s == null)
                return;

            if (!Parent.AcceptableAlias(s))
            {
                Dialog.Error("Alias is already used, please choose different one");
                return;
            }

            this.TableAlias = s;
        }


        /// <summary>
        /// Builds the DbShell target from the designer state: name, alias, group mode, mapped
        /// columns, a lifetime handler, the primary source name, an optional connection and the
        /// persisted additional filters.
        /// </summary>
        public DbShell.RelatedDataSync.Target GetRdsTarget()
        {
            DbShell.RelatedDataSync.Target target = new DbShell.RelatedDataSync.Target();
            target.TableName = this.FullName.Name;
            target.TableSchema = this.FullName.Schema;
            target.Alias = this.TableAlias;
            target.GroupMode = this.GroupMode;

            foreach (var col in this.Columns)
            {
                // Columns for which CreateRdsColumn returns null are left out of the target.
                var rdscol = col.CreateRdsColumn();
                if (rdscol != null)
                    target.Columns.Add(rdscol);
            }

            // An excluded table still yields a target, but its lifetime handler turns off delete,
            // insert and update, so it writes nothing.
            if (!IncludeInSynchronization)
            {
                target.LifetimeHandler = new DbShell.RelatedDataSync.SimpleLifetimeHandler
                {
                    Delete = false,
                    Insert = false,
                    Update = false
                };
            }
            else
            {
                // The table's own lifetime settings are resolved against the step-level lifetime
                // model.
                target.LifetimeHandler = LifetimeModel.CreateDbShellLifetime(DataSync.LifetimeModel);
            }

            // Only the source table name is passed on; it is null when no primary source is
            // chosen.
            target.PrimarySource = this.SourceTableName;
            // A connection and linked-server info are set only when the target database model has
            // IsChooseDatabase set; otherwise they keep the Target defaults.
            if (DataSync.TargetDatabaseModel.IsChooseDatabase)
            {
                target.Connection = this.DataSync.TargetDatabaseModel.GetDbShellConnection();
                target.LinkedInfo = this.DataSync.TargetDatabaseModel.Connection != null ? this.DataSync.TargetDatabaseModel.Connection.LinkedInfo : null;
            }
            // Each persisted filter is copied into a new DbShell AdditionalFilter with the same
            // column, filter text and type.
            foreach (var additionalFilter in PersistedAdditionalFilters)
            {
                target.AdditionalFilters.Add(new DbShell.RelatedDataSync.AdditionalFilter
                {
                    Column = additionalFilter.ColumnName,
                    Filter = additionalFilter.Filter,
                    FilterType = additionalFilter.FilterType
                });
            }
            return target;
        }

        [XmlElem]
        public bool MaterializeSource
        {
            get { return _materializeSource; }
            set
            {
                _materializeSource = value;
                NotifyChanged("MaterializeSource");
            }
        }

        /// <summary>
        /// Yields the DbShell form of each parent reference whose Table1 is this table; for flat
        /// sync (no Parent) it yields nothing.
        /// </summary>
        public IEnumerable<DbShell.RelatedDataSync.TargetReference> GetRdsReferences()
        {
            if (Parent == null)
                yield break;

            foreach (var refr in Parent.References)
            {
                if (refr.Table1 == this)
                {
                    DbShell.RelatedDataSync.TargetReference dbshref = refr.GetDbShellReference();
                    yield return dbshref;
                }
            }
        }


        /// <summary>
        /// Rebuilds Columns from the target structure, dropping the old column settings.
        /// FillFromDatabasePreserve wraps this call to restore them. Errors are logged and not
        /// rethrown.
        /// </summary>
        public override void FillFromDatabase()
        {
            try
            {
                // Assigned before anything can fail, so after an error Columns may hold only some
                // columns.
                Columns = new List<RdsMappingColumn>();

                Structure = DataSync.TargetStructure?.GetTable(FullName);

                if (Structure != null)
                {
                    foreach (var col in Structure.Columns)
                    {
                        Columns.Add(new RdsMappingColumn(this, col));
                    }
                }

                // Flat-sync auto-detection sets only the *Detected values. A target column that is
                // not computed and has a source column of the same name maps to that source column
                // with insert, update and compare on. A primary-key column instead becomes a key
                // with update and compare off, e.g. target PK Id matched to source Id is inserted
                // and used as the key only.
                if (IsFlatSync && SourceFlatTable != null)
                {
                    foreach (var col in this.Columns)
                    {
                        // Columns is filled only when Structure was found, so Structure is
                        // non-null inside this loop.
                        var col_ext = Structure.Columns.FirstOrDefault(x => x.Name == col.ColumnName);
                        var col_src = this.SourceTable.Columns.FirstOrDefault(x => x.Name == col.ColumnName);
                        if (col_src != null && col_ext != null && col_ext.ComputedExpression == null )
                        {
                            col.ValueTypeDetected = DbShell.RelatedDataSync.TargetColumnValueType.Source;
                            col.SourceDataDetected = col_src.Name;
                            col.InsertDetected = true;
                            col.UpdateDetected = true;
                            col.CompareDetected = true;
                            if (col_ext!=null && col_ext.PrimaryKey)
                            {
                                col.IsKeyDetected = true;
                                col.UpdateDetected = false;
                                col.CompareDetected = false;
                            }
                        }
                    }
                }
                // The key and restriction texts depend on the column list, so they are refreshed
                // along with it.
                this.NotifyChanged("Columns");
                this.NotifyChanged("KeyText");
                this.NotifyChanged("KeyInfoText");
                this.NotifyChanged("RestrictionInfoText");
            }
            catch (Exception ex)
            {
                _log.Error("DBSH-00222 Error filling columns", ex);
            }
        }


        /// <summary>
        /// Looks the source table up by name in DataSync.SourceTables on first read and caches the
        /// result, including a null for no match. The cache lasts until SourceTableName is set or
        /// AfterLoadLink runs.
        /// </summary>
        public RdsSourceTableModel SourceTable
        {
            get
            {
                if (!_sourceTableIsCached)
                {
                    _sourceTableIsCached = true;
                    _sourceTableCached = this.DataSync.SourceTables.FirstOrDefault(x => x.Name == _sourceTableName);
                }
                return _sourceTableCached;
            }
        }

        /// <summary>
        /// The getter returns the resolved table's name, so it is null when SourceTableName matches
        /// no source table. The setter stores the name and rebuilds the columns while keeping their
        /// saved settings.
        /// </summary>
        public string SourceFlatTable
        {
            get
            {
                return SourceTable?.Name;
            }
            set
            {
                SourceTableName = value;
                NotifyChanged("SourceFlatTable");
                FillFromDatabasePreserve();
            }
        }

        /// <summary>
        /// Setting a new target name parses it into FullName and rebuilds the columns from that
        /// table's structure, keeping the saved settings.
        /// </summary>
        public string TargetFlatTable
        {
            get
            {
                return FullName?.ToStructuredString();
            }
            set
            {
                this.FullName = DbShell.Driver.Common.Structure.NameWithSchema.Parse(value);
                FillFromDatabasePreserve();
            }
        }

        /// <summary>
        /// The order matters: the settings are saved to a temporary XML element before
        /// FillFromDatabase discards the columns, then loaded back over the rebuilt table. Saving
        /// after the rebuild would lose them.
        /// </summary>
        private void FillFromDatabasePreserve()
        {
            var setdoc = XmlTool.CreateDocument("RdsTable");
            this.SaveToXml(setdoc.DocumentElement);
            FillFromDatabase();
            this.LoadFromXml(setdoc.DocumentElement);
        }
        private RdsSourceTableModel _sourceTableCached;
        private bool _sourceTableIsCached = false;
        private string _sourceTableName;

        /// <summary>
        /// Persisted name of the primary source table. Setting it drops the cached lookup so
        /// SourceTable resolves the new name on its next read.
        /// </summary>
        [XmlElem]
        public string SourceTableName
        {
            get { return _sourceTableName; }
            set
            {
                _sourceTableName = value;
                _sourceTableIsCached = false;
                _sourceTableCached = null;
                NotifyChanged("SourceFlatTable");
                NotifyChanged("SourceTableName");
            }

        }

        /// <summary>
        /// Clears the cached source table so the next SourceTable read looks the name up again in
        /// DataSync.SourceTables.
        /// </summary>
        public void AfterLoadLink()
        {
            _sourceTableIsCached = false;
            _sourceTableCached = null;
        }

        /// <summary>
        /// Another view of SourceTable; the setter stores only the table's name, and null clears
        /// it.
        /// </summary>
        public RdsSourceTableModel PrimarySource
        {
            get { return SourceTable;  }
            set { 
                SourceTableName = value?.Name; 
                NotifyChanged("PrimarySource"); 
            }
        }

        public bool HasSyncKey
        {
            get
            {
                return Columns.Any(x => x.IsKey);
            }
        }
        public bool HasRestriction
        {
            get
            {
                return Columns.Any(x => x.IsRestriction);
            }
        }


        /// <summary>
        /// Excluded or keyless tables are light gray, keyed tables with a restriction are green,
        /// and keyed tables without one are light blue (#8080FF).
        /// </summary>
        public override string HeaderColor
        {
            get
            {
                if (!IncludeInSynchronization)
                    return "LightGray";

                if (HasSyncKey)
                {
                    if (HasRestriction)
                        return "Green";
                    else
                        return "#8080FF";
                }
                else
                    return "LightGray";
            }
        }


        [PopupMenu("Include in synchronization")]
        public void SetIncludeInSynchronization()
        {
            IncludeInSynchronization = true;
        }

        /// <summary>
        /// Each menu item is visible only when it would change the flag, so only one of the include
        /// and exclude items shows at a time.
        /// </summary>
        [PopupMenuVisible("Include in synchronization")]
        public bool SetIncludeInSynchronizationVisible()
        {
            return !IncludeInSynchronization;
        }


        [PopupMenu("Exclude from synchronization")]
        public void SetExcludeFromInSynchronization()
        {
            IncludeInSynchronization = false;
        }

        [PopupMenuVisible("Exclude from synchronization")]
        public bool SetExcludeFromSynchronizationVisible()
        {
            return IncludeInSynchronization;
        }


        /// <summary>
        /// Hands this table to the document model to be synchronized; needs Parent, so it fails for
        /// flat sync.
        /// </summary>
        [PopupMenu("Synchronize this table")]
        public void SynchronizeThis()
        {
            Parent.DataSync.DocumentModel.RunSync(this);
        }

        [PopupMenu("Generate SQL synchronizing this table")]
        public void GenSqlForSynchronizeThis()
        {
            Parent.DataSync.DocumentModel.GenerateSql(this);
        }

        /// <summary>
        /// Unlike flat-sync detection, this searches all source columns of the step, skips columns
        /// that already have something assigned, and sets the real values instead of the *Detected
        /// ones. Primary-key matches become keys with update off but compare still on.
        /// </summary>
        [PopupMenu("Try find source columns")]
        public void TryFindSourceColumns()
        {
            foreach (var col in Columns)
            {
                var col_ext = Structure.Columns.FirstOrDefault(x => x.Name == col.ColumnName);
                var col_src = Parent.DataSync.AllSourceColumns.FirstOrDefault(x => x.Name == col.ColumnName);
                if (!col.IsSomethingAssigned && col_src != null && col_ext != null && col_ext.ComputedExpression == null)
                {
                    col.ValueType = DbShell.RelatedDataSync.TargetColumnValueType.Source;
                    col.SourceData = col_src.Name;
                    col.Insert = true;
                    col.Update = true;
                    col.Compare = true;
                    if (col_ext!=null && col_ext.PrimaryKey)
                    {
                        col.IsKey = true;
                        col.Update = false;
                    }
                }
            }
        }

        /// <summary>
        /// Gives "(No sync)" for excluded tables and "(No key)" for tables with no key column,
        /// before asking the lifetime model for its text.
        /// </summary>
        public string LifetimeInfoText
        {
            get
            {
                if (!IncludeInSynchronization)
                    return "(No sync)";
                if (!HasSyncKey)
                    return "(No key)";
                return LifetimeModel.GetInfoText(DataSync.LifetimeModel);
            }
        }

        /// <summary>
        /// Excluded or keyless tables always count as non-default. Otherwise only Default is the
        /// default lifetime mode.
        /// </summary>
        public bool IsNonDefaultLifetime
        {
            get
            {
                if (!IncludeInSynchronization || !HasSyncKey)
                    return true;

                return LifetimeModel.LifetimeMode != RdsLifetimeMode.Default;
            }
        }
        /// <summary>
        /// Full name, followed by the alias in parentheses when one is set, e.g. alias o adds "
        /// (o)".
        /// </summary>
        public string NameInfoText
        {
            get
            {
                var str = FullName.ToString();
                if (TableAlias != null)
                {
                    str += $" ({TableAlias})";
                }
                return str;
            }
        }


        /// <summary>
        /// Persisted flag, true by default.
        /// </summary>
        [XmlElem]
        public bool UseInFlatSynchronization { get; set; } = true;

        /// <summary>
        /// Stored filters, at most one per column name as SetAdditionalFilter keeps them;
        /// GetRdsTarget copies them into the target.
        /// </summary>
        [XmlCollection(typeof(RdsAdditionalColumnFilterPersisted), "AdditionalFilter")]
        public List<RdsAdditionalColumnFilterPersisted> PersistedAdditionalFilters { get; set; } = new List<RdsAdditionalColumnFilterPersisted>();


        /// <summary>
        /// Built anew on every read: one entry per source column of the step. The filter type is
        /// taken from the first table column whose type is set, else NotSet. The filter text comes
        /// from the persisted filter with the same column name, or is null.
        /// </summary>
        public List<RdsAdditionalColumnFilter> AdditionalColumnFilters
        {
            get
            {
                var lst = new List<RdsAdditionalColumnFilter>();
                foreach (var item in DataSync.AllSourceColumns)
                    lst.Add(new RdsAdditionalColumnFilter(this)
                    {
                        ColumnName = item.Name,
                        FilterType = item.TableColumns.FirstOrDefault(x => x.FilterExpressionType != DbShell.Driver.Common.Utility.FilterParserTool.ExpressionType.NotSet)?.FilterExpressionType ?? DbShell.Driver.Common.Utility.FilterParserTool.ExpressionType.NotSet,
                        Filter = PersistedAdditionalFilters.FirstOrDefault(x => x.ColumnName == item.Name)?.Filter
                    });
                return lst;
            }
        }

        /// <summary>
        /// Upsert by column name: a non-empty filter updates or adds the entry, and a null or empty
        /// filter removes it. E.g. setting "Price" to an empty filter deletes its stored filter,
        /// and setting it to a non-empty filter with none stored adds a new entry.
        /// </summary>
        public void SetAdditionalFilter(string columnName, string filter, DbShell.Driver.Common.Utility.FilterParserTool.ExpressionType filterType)
        {
            RdsAdditionalColumnFilterPersisted item = PersistedAdditionalFilters.FirstOrDefault(x => x.ColumnName == columnName);

            if (item != null)
            {
                if (!string.IsNullOrEmpty(filter))
                {
                    item.Filter = filter;
                    item.FilterType = filterType;
                }
                else
                {
                    PersistedAdditionalFilters.Remove(item);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(filter))
                {
                    PersistedAdditionalFilters.Add(new RdsAdditionalColumnFilterPersisted { ColumnName = columnName, Filter = filter, FilterType = filterType });
                }
            }
        }



        /// <summary>
        /// Class logger; FillFromDatabase writes its caught errors here.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);



        /// <summary>
        /// Finds this table's compiled entity by matching alias, table name and schema in the sync
        /// model, then that target's entry in the SQL model. Without a match, or when either model
        /// is null, all compiled fields get placeholder values.
        /// </summary>
        public void LoadCompiledInfo(DbShell.RelatedDataSync.SyncModel syncModel, DbShell.RelatedDataSync.SqlModel.DataSyncSqlModel sqlModel)
        {
            DbShell.RelatedDataSync.SqlModel.TargetEntitySqlModel entitySqlModel = null;

            if (syncModel != null && sqlModel != null)
            {
                var targetDbsh = syncModel.Targets.FirstOrDefault(x => x.Alias == TableAlias && x.TableName == FullName.Name && x.TableSchema == FullName.Schema);
                entitySqlModel = sqlModel.Entities.FirstOrDefault(x => x.Dbsh == targetDbsh);
            }
            if (entitySqlModel == null)
            {
                CompiledJoinType = "---";
                CompiledSourceTables = new List<string>();
                CompiledRequiresGrouping = "---";
                CompiledRequiredSourceColumns = new List<string>();
                return;
            }

            // A compiled primary source is shown as LEFT JOIN; without one the sources are shown
            // as FULL OUTER JOIN.
            CompiledJoinType = entitySqlModel.SourceJoinModel.PrimarySource != null ? "LEFT JOIN" : "FULL OUTER JOIN";

            List<string> lst = new List<string>();

            // The first listed table is the join's base source, followed by one entry for each
            // joined reference.
            lst.Add(FormatDmlfSource(entitySqlModel.SourceJoinModel.SourceToRefsJoin.Source));

            foreach (var x in entitySqlModel.SourceJoinModel.SourceToRefsJoin.Relations)
            {
                lst.Add(FormatDmlfSource(x.Reference));
            }
            CompiledSourceTables = lst;

            // E.g. grouping required with GroupMode AutoDetect gives "YES (detected)"; any other
            // mode gives "(manual set)".
            CompiledRequiresGrouping = (entitySqlModel.RequiresGrouping ? "YES" : "NO") + " (" + (GroupMode == DbShell.RelatedDataSync.TargetGroupMode.AutoDetect ? "detected" : "manual set") + ")";

            var reqcols = new List<string>();
            foreach (var x in entitySqlModel.RequiredSourceColumns)
            {
                // Each required column is shown with the table and SQL alias of its first entity
                // only.
                reqcols.Add($"{x.Alias} ({x.Entities[0].TableName} as [{x.Entities[0].SqlAlias}])");
            }
            CompiledRequiredSourceColumns = reqcols;
        }

        /// <summary>
        /// Renders a source as "table as [alias]", or "(no source)" for null.
        /// </summary>
        private string FormatDmlfSource(DbShell.Driver.Common.DmlFramework.DmlfSource source)
        {
            if (source == null)
                return "(no source)";
            return $"{ source?.TableOrView} as [{source?.Alias}]";
        }

        private string _compiledJoinType;
        private List<string> _compiledSourceTables;

        public string CompiledJoinType
        {
            get { return _compiledJoinType; }
            set
            {
                _compiledJoinType = value;
                NotifyChanged("CompiledJoinType");
            }
        }

        public List<string> CompiledSourceTables
        {
            get { return _compiledSourceTables; }
            set
            {
                _compiledSourceTables = value;
                NotifyChanged("CompiledSourceTables");
            }
        }
        public string CompiledRequiresGrouping
        {
            get { return _compiledRequiresGrouping; }
            set
            {
                _compiledRequiresGrouping = value;
                NotifyChanged("CompiledRequiresGrouping");
            }
        }

        public List<string> CompiledRequiredSourceColumns
        {
            get { return _compiledRequiredSourceColumns; }
            set
            {
                _compiledRequiredSourceColumns = value;
                NotifyChanged("CompiledRequiredSourceColumns");
            }
        }

        private string _compiledRequiresGrouping;
        private List<string> _compiledRequiredSourceColumns;
    }

}
