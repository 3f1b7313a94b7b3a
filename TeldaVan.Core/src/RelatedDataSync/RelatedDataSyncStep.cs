/*
 * Backs a data synchronization step. It builds source table and column models from the step's
 * source and keeps the user's edits to them as sparse detail records. Depending on
 * IsFlatSynchronization, it holds either flat table mappings or a related mapping model.
 * GenerateSyncModel turns this state into a DbShell SyncModel, which GenerateSql, GenerateDbShell
 * and the background GenerateInfoCompilation all use; the last one passes its compiled results
 * back to each mapping table. Most edits call Modify, which marks the document changed and
 * recompiles, but compilation stays off until LoadFromXml finishes or the target structure has
 * loaded. When template names replace database names, loading repoints database choices and
 * schemas at the current connection, and generated SQL gets replace directives.
 */
using TeldaVan.Core.Jobs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Windows.Input;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.Project;
using TeldaVan.Core.ContentModels;
using DbShell.Driver.Common.Utility;
using DbShell.RelatedDataSync;
using DbShell.RelatedDataSync.SqlModel;
using DbShell.Common;
using DbShell.Core;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.DialogModels;
using System.Windows;
using DbShell.Driver.Common.Structure;
using ICSharpCode.AvalonEdit.Document;
using DbShell.Driver.SqlServer;

namespace TeldaVan.Core.RelatedDataSync
{
    /// <summary>
    /// A DataTransferStep whose sources come from Source and whose target is chosen through
    /// TargetDatabaseModel. Most of its state is saved and loaded by XmlTool from the XmlElem,
    /// XmlSubElem and XmlCollection attributes on its properties.
    /// </summary>
    public class RelatedDataSyncStep : DataTransferStep
    {
        public const int TAB_RELATED_MAPPING = 3;
        public const int TAB_FLAT_MAPPING = 4;

        /// <summary>
        /// Lazily built cache of source table models. Null means not built yet or invalidated;
        /// WantSourceModel rebuilds it on the next access.
        /// </summary>
        List<RdsSourceTableModel> _sourceTables;

        #region XmlSettings
        /// <summary>
        /// Defaults to flat mode. In flat mode FlatTables supply the targets and every source table
        /// is used; otherwise RdsMappingModel supplies the targets and only checked source tables
        /// are used.
        /// </summary>
        bool _isFlatSynchronization = true;

        [XmlElem]
        public bool IsFlatSynchronization
        {
            get { return _isFlatSynchronization; }
            set { _isFlatSynchronization = value; NotifyChanged("IsFlatSynchronization"); }
        }

        bool _allowBulkCopy = true;

        [XmlElem]
        public bool AllowBulkCopy
        {
            get { return _allowBulkCopy; }
            set { _allowBulkCopy = value; NotifyChanged("AllowBulkCopy"); }
        }

        [XmlSubElem]
        public RdsLogSettingsModel LogSettingsModel { get; private set; }

        /// <summary>
        /// Created here; the constructor sets its mode to Simple, and a later XML load can still
        /// overwrite that.
        /// </summary>
        [XmlSubElem]
        public RdsLifetimeModel LifetimeModel { get; private set; } = new RdsLifetimeModel();

        #endregion

        bool _useTransaction;

        [XmlElem]
        public bool UseTransaction
        {
            get { return _useTransaction; }
            set { _useTransaction = value; NotifyChanged("UseTransaction"); }
        }

        bool _createProcedure;

        [XmlElem]
        public bool CreateProcedure
        {
            get { return _createProcedure; }
            set { _createProcedure = value; NotifyChanged("CreateProcedure"); }
        }

        string _procedureName;

        [XmlElem]
        public string ProcedureName
        {
            get { return _procedureName; }
            set { _procedureName = value; NotifyChanged("ProcedureName"); }
        }

        bool _overwriteProcedure;

        [XmlElem]
        public bool OverwriteProcedure
        {
            get { return _overwriteProcedure; }
            set { _overwriteProcedure = value; NotifyChanged("OverwriteProcedure"); }
        }

        bool _useTemplatesInsteadOfDatabaseNames;

        [XmlElem]
        public bool UseTemplatesInsteadOfDatabaseNames
        {
            get { return _useTemplatesInsteadOfDatabaseNames; }
            set { _useTemplatesInsteadOfDatabaseNames = value; NotifyChanged("UseTemplatesInsteadOfDatabaseNames"); }
        }


        string _sourceDatabaseTemplateName;

        /// <summary>
        /// Kept unmangled in memory and has no XmlElem of its own, so only the persisted property
        /// below writes it.
        /// </summary>
        public string SourceDatabaseTemplateName
        {
            get { return _sourceDatabaseTemplateName; }
            set { _sourceDatabaseTemplateName = value; NotifyChanged("SourceDatabaseTemplateName"); }
        }


        /// <summary>
        /// Saved under the SourceDatabaseTemplateName element in mangled form and unmangled again
        /// on load, so the rest of the class only sees the plain name.
        /// </summary>
        [XmlElem("SourceDatabaseTemplateName")]
        public string SourceDatabaseTemplateNamePersisted
        {
            get { return EditorInfoTool.MangleVariableName(SourceDatabaseTemplateName); }
            set { SourceDatabaseTemplateName = EditorInfoTool.UnmangleVariableName(value); }
        }

        string _targetDatabaseTemplateName;

        public string TargetDatabaseTemplateName
        {
            get { return _targetDatabaseTemplateName; }
            set { _targetDatabaseTemplateName = value; NotifyChanged("TargetDatabaseTemplateName"); }
        }

        /// <summary>
        /// Same mangling round trip as the source template name, under the
        /// TargetDatabaseTemplateName element.
        /// </summary>
        [XmlElem("TargetDatabaseTemplateName")]
        public string TargetDatabaseTemplateNamePersisted
        {
            get { return EditorInfoTool.MangleVariableName(TargetDatabaseTemplateName); }
            set { TargetDatabaseTemplateName = EditorInfoTool.UnmangleVariableName(value); }
        }

        public ICommand GenerateDbShellCommand { get; private set; }
        public ICommand GenerateSqlCommand { get; private set; }
        public ICommand MakeUniqueColumnNamesCommand { get; private set; }
        public ICommand RemoveColumnAliasesCommand { get; private set; }
        public ICommand GroupColumnsUsingAliasCommand { get; private set; } 

        /// <summary>
        /// Each SQL fragment lives in an editor TextDocument. The string properties in the
        /// SqlPrologEpilog region read and write its Text, so the editor and the XML share one copy
        /// of the text.
        /// </summary>
        public TextDocument SqlPrologBeforeDocument { get; private set; } = new TextDocument();
        public TextDocument SqlPrologAfterDocument { get; private set; } = new TextDocument();
        public TextDocument SqlEpilogBeforeDocument { get; private set; } = new TextDocument();
        public TextDocument SqlEpilogAfterDocument { get; private set; } = new TextDocument();
        public ICommand AddFlatTableCommand { get; private set; }
        public ICommand RemoveFlatTableCommand { get; private set; }

        public ICommand SearchSourceTableCommand { get; private set; } 

        [XmlSubElem]
        public DesignerTools.DesignerParametersViewModel ParametersModel { get; private set; } = new DesignerTools.DesignerParametersViewModel();
        /// <summary>
        /// Set by FilterSourceTables from the search command's parameter and read by
        /// FilteredSourceTables.
        /// </summary>
        public string SearchSourceTableText { get; set; }

        #region SqlPrologEpilog
        [XmlElem]
        public string SqlPrologBefore
        {
            get
            {
                return SqlPrologBeforeDocument.Text;
            }
            set
            {
                SqlPrologBeforeDocument.Text = value;
            }
        }

        [XmlElem]
        public string SqlPrologAfter
        {
            get
            {
                return SqlPrologAfterDocument.Text;
            }
            set
            {
                SqlPrologAfterDocument.Text = value;
            }
        }

        [XmlElem]
        public string SqlEpilogBefore
        {
            get
            {
                return SqlEpilogBeforeDocument.Text;
            }
            set
            {
                SqlEpilogBeforeDocument.Text = value;
            }
        }

        [XmlElem]
        public string SqlEpilogAfter
        {
            get
            {
                return SqlEpilogAfterDocument.Text;
            }
            set
            {
                SqlEpilogAfterDocument.Text = value;
            }
        }
        #endregion

        #region Modified info

        /// <summary>
        /// Sparse per-table overrides, matched by table name. SetTableDetail adds an entry only
        /// once something is assigned and removes it when nothing is assigned any more.
        /// </summary>
        [XmlCollection(typeof(RdsTableDetails))]
        public List<RdsTableDetails> ModifiedSourceTables { get; set; } = new List<RdsTableDetails>();
        /// <summary>
        /// Sparse per-column overrides, matched by the pair of table name and column name, kept the
        /// same way as the table entries.
        /// </summary>
        [XmlCollection(typeof(RdsColumnDetails))]
        public List<RdsColumnDetails> ModifiedSourceColumns { get; set; } = new List<RdsColumnDetails>();

        #endregion

        #region Flat Tables

        public ObservableCollection<RdsMappingTable> FlatTables { get; private set; } = new ObservableCollection<RdsMappingTable>();

        /// <summary>
        /// The selected flat table. Its setter also raises IsFlatDetailVisible, and
        /// RemoveFlatTableCommand is enabled only while it is set.
        /// </summary>
        RdsMappingTable _currentFlatTable;

        #endregion


        /// <summary>
        /// True while RefreshModelTask runs. LoadTargetStructure checks it so that an analysed
        /// connection whose structure is still missing is not refreshed a second time.
        /// </summary>
        bool _isLoadingTargetModel = false;

        RdsSourceTableModel _selectedSourceTable;

        /// <summary>
        /// Off until LoadFromXml completes or NotifyLoadedTargetModel runs. GenerateInfoCompilation
        /// returns at once while it is false, so earlier Modify calls compile nothing.
        /// </summary>
        bool _backgroundCompilationEnabled = false;

        public override string TypeName
        {
            get
            {
                return "RelatedDataSync";
            }
        }

        /// <summary>
        /// Wires each command to a private handler. The three alias commands can execute only while
        /// SetSelectedColumns has supplied a non-empty selection. Subscribing to DatabaseChanged
        /// makes every change of target database reload that database's structure.
        /// </summary>
        public RelatedDataSyncStep(JobViewModel job) : base(job)
        {
            RdsMappingModel = new RdsMappingViewModel(this);
            GenerateDbShellCommand = new RelayCommand(p => GenerateDbShellCmd());
            GenerateSqlCommand = new RelayCommand(p => GenerateSqlInNewWindow());
            LogSettingsModel = new RdsLogSettingsModel(this);
            LifetimeModel.LifetimeMode = RdsLifetimeMode.Simple;
            MakeUniqueColumnNamesCommand = new RelayCommand(p=>MakeUniqueColumnNames(), p => _selectedColumns.Any());
            RemoveColumnAliasesCommand = new RelayCommand(p => RemoveColumnAliases(), p => _selectedColumns.Any());
            GroupColumnsUsingAliasCommand = new RelayCommand(p => GroupColumnsUsingAlias(), p => _selectedColumns.Any());
            AddFlatTableCommand = new RelayCommand(p=>AddFlatTable());
            RemoveFlatTableCommand = new RelayCommand(p=>RemoveFlatTable(), p=>CurrentFlatTable != null);
            TargetDatabaseModel = new DatabaseChooserModel();
            TargetDatabaseModel.DatabaseChanged += TargetDatabaseModel_DatabaseChanged;
            SearchSourceTableCommand = new RelayCommand(x => FilterSourceTables(x?.ToString()));
        }

        /// <summary>
        /// Prefers the related connection of the parent document (the owning document, else the
        /// job). When neither gives one, it falls back to the current database item.
        /// </summary>
        public DatabaseProjectItem GetConnection()
        {
            return (ParentDocumentModel?.RelatedConnection ?? DatabaseConnection.CurrentItem);
        }

        /// <summary>
        /// Only stores the text and raises FilteredSourceTables; the getter of that property does
        /// the filtering on the next read.
        /// </summary>
        private void FilterSourceTables(string filter)
        {
            SearchSourceTableText = filter;
            NotifyChanged("FilteredSourceTables");
        }

        /// <summary>
        /// Every edit routed here also marks the owning document modified and recompiles the
        /// information shown by the mapping tables.
        /// </summary>
        public override void Modify()
        {
            base.Modify();
            if (DocumentModel != null)
                DocumentModel.Modify();
            GenerateInfoCompilation();
        }

        public override bool SerializeTarget
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Target table names depend on the newly chosen database, so they are raised before the
        /// structure load starts.
        /// </summary>
        void TargetDatabaseModel_DatabaseChanged()
        {
            NotifyChanged("TargetTableNames");
            LoadTargetStructure();
        }

        /// <summary>
        /// Refreshes when the connection has no analysed data at all. It also refreshes when the
        /// connection has analysed data whose structure was never loaded and no refresh is already
        /// running. In every case that has a connection, NotifyLoadedTargetModel runs afterwards
        /// and turns background compilation on.
        /// </summary>
        async void LoadTargetStructure()
        {
            var connection = TargetDatabaseModel.Connection;
            if (connection == null)
                return;
            if (connection.HasAnalysedData)
            {
                if (connection.AnalysedData.LastUpdateStructure == null && !_isLoadingTargetModel)
                {
                    await RefreshModelTask();
                }
            }
            else
            {
                await RefreshModelTask();
            }
            NotifyLoadedTargetModel();
        }

        /// <summary>
        /// Shows a wait message while InitialAnalyse runs. The finally block clears the loading
        /// flag and the message even when the analysis throws.
        /// </summary>
        async Task RefreshModelTask()
        {
            try
            {
                _isLoadingTargetModel = true;
                SetWaitMessage("Loading database structure");
                await DatabaseConnection.GetConnection(TargetDatabaseModel.Connection).InitialAnalyse();
            }
            finally
            {
                _isLoadingTargetModel = false;
                ClearWaitMessage();
            }
            
        }


        void RemoveFlatTable()
        {
            FlatTables.Remove(CurrentFlatTable);
        }

        void AddFlatTable()
        {
            FlatTables.Add(new RdsMappingTable(this));
        }

        void GroupColumnsUsingAlias()
        {
            // Offers the distinct names of the selected column groups as suggestions. A null or
            // empty answer leaves every alias unchanged.
            var name = Dialog.InputBoxWithCombo("Please type alias for selected columns", _selectedColumns.Select(x => x.Name).Distinct(), null);
            if (!string.IsNullOrEmpty(name))
                BatchSetAlias(x => x.Alias = name);
        }

        void RemoveColumnAliases()
        {
            // Sets each column in the selected groups back to its own name as alias.
            BatchSetAlias(x => x.Alias = x.Name);
        }

        List<RdsSourceColumnGroupModel> _selectedColumns = new List<RdsSourceColumnGroupModel>();

        /// <summary>
        /// Replaces the selection used by the alias commands and their CanExecute checks; the list
        /// is kept by reference.
        /// </summary>
        public void SetSelectedColumns(List<RdsSourceColumnGroupModel> lst)
        {
            _selectedColumns = lst;
        }

        void MakeUniqueColumnNames()
        {
            BatchSetAlias(x => x.CreateUniqueAlias());
        }

        /// <summary>
        /// Calls setAlias for each table column of each selected group. The loop runs over a copy
        /// of the group list, so it stays valid if that list object changes while aliases are being
        /// set.
        /// </summary>
        void BatchSetAlias(Action<RdsSourceColumnModel> setAlias)
        {
            foreach (var g in new List<RdsSourceColumnGroupModel>(_selectedColumns))
            {
                foreach (var c in g.TableColumns)
                    setAlias(c);
            }
        }

        

        /// <summary>
        /// A new entry is added only if setFunc assigned something, and an existing entry is
        /// dropped once setFunc leaves IsSomethingAssigned false. Example: checking a table creates
        /// an entry with IsChecked true; unchecking it later, if that leaves nothing assigned,
        /// removes the entry again. Names are compared with plain string equality.
        /// </summary>
        internal void SetTableDetail(RdsSourceTableModel table, Action<RdsTableDetails> setFunc)
        {
            var det = ModifiedSourceTables.FirstOrDefault(x => x.TableName == table.Name);
            if (det == null)
            {
                det = new RdsTableDetails();
                det.TableName = table.Name;
                setFunc(det);
                if (det.IsSomethingAssigned)
                    ModifiedSourceTables.Add(det);
            }
            else
            {
                setFunc(det);
                if (!det.IsSomethingAssigned)
                    ModifiedSourceTables.Remove(det);
            }
        }

        RdsTableDetails GetTableDetail(RdsSourceTableModel table)
        {
            return ModifiedSourceTables.FirstOrDefault(x => x.TableName == table.Name);
        }

        /// <summary>
        /// Checking a table changes which columns are grouped, so AllSourceColumns is raised as
        /// well.
        /// </summary>
        internal void SetTableChecked(RdsSourceTableModel table, bool value)
        {
            SetTableDetail(table, x => x.IsChecked = value);
            Modify();
            NotifyChanged("AllSourceColumns");
        }

        /// <summary>
        /// Tables default to unchecked: no entry, or an IsChecked that is not true, gives false.
        /// </summary>
        internal bool IsTableChecked(RdsSourceTableModel table)
        {
            return GetTableDetail(table)?.IsChecked == true;
        }

        internal void SetTableMaterialized(RdsSourceTableModel table, bool value)
        {
            SetTableDetail(table, x => x.Materialize = value);
            Modify();
        }

        internal bool IsTableMaterialized(RdsSourceTableModel table)
        {
            return GetTableDetail(table)?.Materialize == true;
        }

        /// <summary>
        /// Returns early when the value is unchanged, which skips Modify and its recompilation.
        /// With no entry the current value counts as null, so setting null does nothing.
        /// </summary>
        internal void SetSourceParameter(RdsSourceTableModel table, string value)
        {
            if (GetTableDetail(table)?.ParameterName == value)
                return;
            SetTableDetail(table, x => x.ParameterName = value);
            Modify();
        }

        internal string GetSourceParameter(RdsSourceTableModel table)
        {
            return GetTableDetail(table)?.ParameterName;
        }

        /// <summary>
        /// Same add-or-remove scheme as SetTableDetail, matched by table name and column name.
        /// </summary>
        void SetColumnDetail(RdsSourceColumnModel column, Action<RdsColumnDetails> setFunc)
        {
            var det = ModifiedSourceColumns.FirstOrDefault(x => x.TableName == column.TableName && x.ColumnName == column.Name);
            if (det == null)
            {
                det = new RdsColumnDetails();
                det.TableName = column.TableName;
                det.ColumnName = column.Name;
                setFunc(det);
                if (det.IsSomethingAssigned)
                    ModifiedSourceColumns.Add(det);
            }
            else
            {
                setFunc(det);
                if (!det.IsSomethingAssigned)
                    ModifiedSourceColumns.Remove(det);
            }
        }

        RdsColumnDetails GetColumnDetail(RdsSourceColumnModel column)
        {
            return ModifiedSourceColumns.FirstOrDefault(x => x.TableName == column.TableName && x.ColumnName == column.Name);
        }

        /// <summary>
        /// Stored inverted as IsUnchecked, so the default of no entry means checked. Checking a
        /// column clears the flag, which may remove its entry.
        /// </summary>
        internal void SetColumnChecked(RdsSourceColumnModel column, bool value)
        {
            SetColumnDetail(column, x => x.IsUnchecked = !value);
            Modify();
            NotifyChanged("AllSourceColumns");
        }

        /// <summary>
        /// An unchanged filter returns early, so no Modify or recompilation runs.
        /// </summary>
        internal void SetColumnFilter(RdsSourceColumnModel column, string value)
        {
            if (GetColumnDetail(column)?.Filter == value)
                return;
            SetColumnDetail(column, x => x.Filter = value);
            Modify();
            NotifyChanged("AllSourceColumns");
        }

        /// <summary>
        /// True unless an entry explicitly marks the column as unchecked.
        /// </summary>
        internal bool IsColumnChecked(RdsSourceColumnModel column)
        {
            return GetColumnDetail(column)?.IsUnchecked != true;
        }

        /// <summary>
        /// Builds the cache once from Source.ExportedItems. If the source has no item list, the
        /// cache stays null, and SourceTables turns that into an empty list. Each table model gets
        /// a factory that creates its DbShell source when called, and each column takes any filter
        /// stored in ModifiedSourceColumns.
        /// </summary>
        internal List<RdsSourceTableModel> WantSourceModel()
        {
            if (_sourceTables != null)
                return _sourceTables;

            var lst = Source.ExportedItems;
            if (lst == null)
                return _sourceTables;
                
            _sourceTables = new List<RdsSourceTableModel>();
            foreach (var i in lst)
            {
                // Created here to read the table structure. A null structure gives a table model
                // with no columns.
                var tsUnnamed = Source.CreateSource(i.Name);

                // The mapping is captured by the factory lambda below and is only used when that
                // lambda runs.
                var map = new DataTransferMapping(this, i.Name, false, null, null);
                RdsSourceTableModel mod = new RdsSourceTableModel(i.Name, this, 
                    () => Source.CreateDbShellSource(map, new JobErrorList(), null),
                    tsUnnamed.TableStructure);
                _sourceTables.Add(mod);
                if (tsUnnamed.TableStructure != null)
                {
                    foreach (var c in tsUnnamed.TableStructure.Columns)
                    {
                        RdsSourceColumnModel col = new RdsSourceColumnModel(mod, c.Name, c);
                        RdsColumnDetails det = GetColumnDetail(col);
                        col.Filter = det?.Filter;
                        mod.Columns.Add(col);
                    }
                }
            }
            return _sourceTables;
        }

        /// <summary>
        /// Falls back to the column's own name when no alias is stored.
        /// </summary>
        internal string GetColumnAlias(RdsSourceColumnModel column)
        {
            return GetColumnDetail(column)?.ColumnAlias ?? column.Name;
        }

        internal void SetColumnAlias(RdsSourceColumnModel column, string value)
        {
            SetColumnDetail(column, x=>x.ColumnAlias=value);
            Modify();
            NotifyChanged("AllSourceColumns");
        }

        /// <summary>
        /// Only TableAppObject entries are used. Each new flat table maps a table onto the same
        /// full name and is filled from the database after it has been added.
        /// </summary>
        public void AddFlatTables(List<TeldaVan.Core.AppObjects.TableDataAppObject> objs)
        {
            foreach (var i in objs.OfType<TeldaVan.Core.AppObjects.TableAppObject>())
            {
                var tm = new RdsMappingTable(this);
                tm.TargetFlatTable = i.FullName.ToStructuredString();
                tm.SourceTableName = i.FullName.ToStructuredString();
                FlatTables.Add(tm);
                tm.FillFromDatabase();
            }
        }

        /// <summary>
        /// Never null: returns the cache, or a new empty list when the source has no items.
        /// </summary>
        public List<RdsSourceTableModel> SourceTables
        {
            get
            {
                WantSourceModel();
                return _sourceTables ?? new List<RdsSourceTableModel>();
            }
        }

        public List<string> CheckedSourceTableNames
        {
            get
            {
                return SourceTables.Where(x => x.IsChecked).Select(x => x.Name).ToList();
            }
        }

        /// <summary>
        /// Checked tables come first, then unchecked ones, each part in source order. Both parts
        /// use the same quick search on the table name.
        /// </summary>
        public List<RdsSourceTableModel> FilteredSourceTables
        {
            get
            {
                List<RdsSourceTableModel> lst = new List<RdsSourceTableModel>();
                lst.AddRange(SourceTables.Where(x => x.IsChecked && AppObjects.AppObject.QuickSearchTest(SearchSourceTableText, x.Name)));
                lst.AddRange(SourceTables.Where(x => !x.IsChecked && AppObjects.AppObject.QuickSearchTest(SearchSourceTableText, x.Name)));
                return lst;
            }
        }

        public List<string> SourceTableNames
        {
            get
            {
                return SourceTables.Select(x => x.Name).ToList();
            }
        }

        /// <summary>
        /// Read from TargetStructure, which is an empty DatabaseInfo when no target connection is
        /// resolved. In that case this list has no names.
        /// </summary>
        public List<string> TargetTableNames
        {
            get
            {
                return TargetStructure.Tables.Select(x => x.FullName?.ToStructuredString()).ToList();
            }
        }

        public RdsSourceTableModel SelectedSourceTable
        {
            get
            {
                return _selectedSourceTable;
            }
            set
            {
                _selectedSourceTable = value;
                NotifyChanged("SourceTableColumns");
                NotifyChanged("SelectedSourceTable");
            }
        }

        /// <summary>
        /// Returns the columns of the selected table, or a new empty list when no table is
        /// selected.
        /// </summary>
        public List<RdsSourceColumnModel> SourceTableColumns
        {
            get
            {
                if (_selectedSourceTable != null)
                    return _selectedSourceTable.Columns;
                return new List<RdsSourceColumnModel>();
            }
        }

        /// <summary>
        /// Groups the checked columns of checked tables by alias, using a dictionary with
        /// case-sensitive keys, and adds each table to the group of every alias it has. Example:
        /// checked tables A(Id, Name) and B(Id, Code) give groups Code, Id and Name, and the Id
        /// group lists both A and B. Groups that report IsKeyColumn sort first; the rest sort by
        /// name, ignoring case.
        /// </summary>
        public List<RdsSourceColumnGroupModel> AllSourceColumns
        {
            get
            {
                Dictionary<string, RdsSourceColumnGroupModel> all = new Dictionary<string, RdsSourceColumnGroupModel>();
                foreach (var tb in SourceTables)
                {
                    if (tb.IsChecked)
                        foreach (var c in tb.Columns)
                        {
                            if (c.IsChecked)
                            {
                                if (!all.ContainsKey(c.Alias))
                                    all[c.Alias] = new RdsSourceColumnGroupModel(c.Alias);
                                all[c.Alias].Tables.Add(tb);
                            }
                        }
                }
                var lst = all.Values.ToList();
                lst.Sort((a, b) =>
                    {
                        if (a.IsKeyColumn && !b.IsKeyColumn)
                            return -1;
                        if (!a.IsKeyColumn && b.IsKeyColumn)
                            return 1;
                        return String.Compare(a.Name, b.Name, true);
                    } );
                return lst;
            }
        }

        /// <summary>
        /// Never null: falls back to an empty DatabaseInfo when no connection is resolved or the
        /// connection has no structure.
        /// </summary>
        public DatabaseInfo TargetStructure
        {
            get
            {
                return DatabaseConnection.GetConnection(TargetDatabaseModel.Connection)?.Structure ?? new DatabaseInfo();
            }
        }

        /// <summary>
        /// Same fallback as TargetStructure, but for the connection returned by GetConnection.
        /// </summary>
        public DatabaseInfo RelatedStructure
        {
            get
            {
                return DatabaseConnection.GetConnection(GetConnection())?.Structure ?? new DatabaseInfo();
            }
        }

        /// <summary>
        /// Drops the source cache so the next read rebuilds it from the changed source, and raises
        /// every property derived from that cache.
        /// </summary>
        public override void NotifyChangedSource()
        {
            base.NotifyChangedSource();
            _sourceTables = null;
            NotifyChanged("SourceTables");
            NotifyChanged("CheckedSourceTableNames");
            NotifyChanged("FilteredSourceTables");
            NotifyChanged("AllSourceColumns");
            NotifyChanged("SourceTableNames");
        }

        [XmlSubElem("TargetDatabase")]
        public DatabaseChooserModel TargetDatabaseModel { get; set; }

        /// <summary>
        /// XmlTool writes the attribute-marked properties. The mapping model and each flat table
        /// get their own child elements, in the layout LoadFromXml reads back.
        /// </summary>
        public override void SaveToXml(System.Xml.XmlElement xml)
        {
            base.SaveToXml(xml);
            XmlTool.SavePropertiesCore(this, xml);
            RdsMappingModel.SaveToXml(XmlTool.AddChild(xml, "MappingModel"));
            foreach (RdsMappingTable tm in FlatTables)
            {
                tm.SaveToXml(XmlTool.AddChild(xml, "FlatTable"));
            }
        }

        /// <summary>
        /// The order matters. Template redirection reads FlatTables and RdsMappingModel, so both
        /// are loaded first. Compilation is switched on only at the end, so Modify calls made while
        /// loading compile nothing.
        /// </summary>
        public override void LoadFromXml(System.Xml.XmlElement xml)
        {
            base.LoadFromXml(xml);
            XmlTool.LoadPropertiesCore(this, xml);
            System.Xml.XmlElement ch = XmlTool.FindElement(xml, "MappingModel");
            if (ch != null)
            {
                RdsMappingModel.LoadFromXml(ch);
            }

            // Flat tables are appended to FlatTables in document order.
            foreach (XmlElement i in xml.SelectNodes("FlatTable"))
            {
                RdsMappingTable tm = new RdsMappingTable(this);
                tm.LoadFromXml(i);
                FlatTables.Add(tm);
            }

            // With templates enabled, the saved CurrentSourceValue and CurrentTargetValue texts
            // are compared with the values the current connection gives. When they differ, the
            // database choices and schemas are redirected.
            if (UseTemplatesInsteadOfDatabaseNames)
            {
                if (!string.IsNullOrEmpty(SourceDatabaseTemplateName))
                {
                    var cs = XmlTool.FindElement(xml, "CurrentSourceValue")?.InnerText;
                    RedirectDatabaseIfNeeded(this.Source is DatabaseDataTransferTablespace ? (Source as DatabaseDataTransferTablespace).DatabaseModel : null, 
                        cs, EnumSourceNames(), ReplaceSourceSchemas);
                    // Redirecting can rename exported source items, so the source cache is dropped
                    // and later rebuilt with the new names.
                    _sourceTables = null;
                }
                if (!string.IsNullOrEmpty(TargetDatabaseTemplateName))
                {
                    var cs = XmlTool.FindElement(xml, "CurrentTargetValue")?.InnerText;
                    RedirectDatabaseIfNeeded(this.TargetDatabaseModel, cs, EnumTargetNames(), ReplaceTargetSchemas);
                }
            }

            // Links run only after all tables are loaded and all redirects are done.
            foreach (var f in FlatTables)
            {
                f.AfterLoadLink();
            }

            _backgroundCompilationEnabled = true;
            GenerateInfoCompilation();
        }

        /// <summary>
        /// Computes the value for the current connection, without the connection string check, and
        /// compares it with the saved value. If they differ and the saved value has at least two
        /// parts, the last part is the schema, the one before it the database, and an optional
        /// third part from the end is passed first. The chooser is set to that database on the
        /// current server, and tables in the common schema are moved to the saved schema. Example:
        /// saved [Stage].[sales] against a current [dbo] selects Stage and renames dbo to sales.
        /// </summary>
        void RedirectDatabaseIfNeeded(DatabaseChooserModel databaseModel, string currentSource, List<NameWithSchema> names, Action<string, string> replaceSchemaCallback)
        {
            if (databaseModel == null)
                return;
            string defSchema = GetSingleSchema(names);
            string correctSource = GetReplacementValue(databaseModel, defSchema, false);
            if (currentSource != correctSource)
            {
                var idn = StructuredIdentifier.Parse(currentSource);
                if (idn.Count >= 2)
                {
                    var d1 = idn.Last; idn = idn.WithoutLast;
                    var d2 = idn.Last; idn = idn.WithoutLast;
                    string d3 = null; if (!idn.IsEmpty) d3 = idn.Last;
                    databaseModel.IsChooseDatabase = true;
                    if (d3 == null)
                        databaseModel.SelectedDatabase = DatabaseProject.Instance.GetDatabaseProjectItem(this.GetConnection()?.ServerItem, d2);
                    else
                        databaseModel.SelectedDatabase = DatabaseProject.Instance.GetDatabaseProjectItem(this.GetConnection()?.ServerItem, d3, d2);
                    replaceSchemaCallback(defSchema, d1);
                }
            }
        }

        /// <summary>
        /// True while a flat table is selected.
        /// </summary>
        public bool IsFlatDetailVisible
        {
            get
            {
                return _currentFlatTable != null;
            }
        }

        public RdsMappingTable CurrentFlatTable
        {
            get
            {
                return _currentFlatTable;
            }
            set
            {
                _currentFlatTable = value;
                NotifyChanged("CurrentFlatTable");
                NotifyChanged("IsFlatDetailVisible");
            }
        }

        /// <summary>
        /// Asks for parameter values only when parameters exist and CreateProcedure is off.
        /// Cancelling the dialog skips the base run.
        /// </summary>
        protected override void RunStep()
        {
            if (ParametersModel.Parameters.Any() && !CreateProcedure)
            {
                if (!Dialog.AskForParameters(ParametersModel))
                    return;
            }
            base.RunStep();
        }


        public bool PureSqlEnabled
        {
            get
            {
                return true;
            }
        }

        public bool IsPartOfJob
        {
            get
            {
                return Job != null;
            }
        }

        /// <summary>
        /// Value put into the source template replace directive. A source that is not a database
        /// tablespace has no database model. The default schema comes from the source names in use.
        /// </summary>
        public string GetSourceReplacementValue()
        {
            return GetReplacementValue((this.Source is DatabaseDataTransferTablespace ? (Source as DatabaseDataTransferTablespace).DatabaseModel : null), 
                GetSingleSchema(EnumSourceNames()),
                true);
        }

        /// <summary>
        /// Uses the only schema if all names share exactly one, otherwise dbo. Example: sales.A and
        /// sales.B give sales; sales.A and hr.B, or no schemas at all, give dbo.
        /// </summary>
        string GetSingleSchema(List<NameWithSchema> names)
        {
            HashSet<string> schemas = EnumSchemas(names);
            string defSchema = "dbo";
            if (schemas.Count == 1)
                defSchema = schemas.Single();
            return defSchema;
        }

        /// <summary>
        /// With connectionStringTest on, returns null unless both sides report the same server
        /// connection string. Connection info equal to the related connection gives [schema].
        /// Linked info with an explicit database gives [db].[schema], and a linked server gives
        /// [server].[db].[schema]; anything else gives null. Example: explicit database Stage and
        /// default schema sales give [Stage].[sales].
        /// </summary>
        string GetReplacementValue(DatabaseChooserModel databaseModel, string defSchema, bool connectionStringTest = true)
        {
            var repl = databaseModel?.GetNormalizedConnectionInfo();
            var target = DatabaseConnection.GetConnection(GetConnection())?.GetNormalizedConnectionInfo();
            if (connectionStringTest)
            {
                if (target?.ServerConnectionString != repl?.ServerConnectionString)
                    return null;
            }
            if (repl == target)
            {
                return string.Format("[{0}]", defSchema);
            }
            var replb = repl.GetLinkedInfo();
            if (replb.IsExplicitDatabase)
            {
                return string.Format("[{0}].[{1}]", replb.ExplicitDatabaseName, defSchema);
            }
            if (replb.IsLinkedServer)
            {
                return string.Format("[{0}].[{1}].[{2}]", replb.LinkedServerName, replb.LinkedDatabaseName, defSchema);
            }
            return null;
        }

        /// <summary>
        /// Renames oldSchema to newSchema in the source names that EnumSourceNames would list for
        /// the current mode.
        /// </summary>
        void ReplaceSourceSchemas(string oldSchema, string newSchema)
        {
            
            if (IsFlatSynchronization)
            {
                foreach (var tm in FlatTables)
                {
                    // Names that do not parse are skipped. Parsed names are always written back in
                    // structured form, even when their schema does not match.
                    var nm = NameWithSchema.Parse(tm.SourceTableName);
                    if (nm == null) continue;
                    if (nm.Schema == oldSchema)
                        nm = new NameWithSchema(newSchema, nm.Name);
                    tm.SourceTableName = nm.ToStructuredString();
                }
            }
            else
            {
                // In related mode, only exported items of a database source that are checked in
                // ModifiedSourceTables are renamed; names are compared after parsing.
                if (Source is DatabaseDataTransferTablespace)
                {
                    foreach (var item in (Source as DatabaseDataTransferTablespace).ExportedItems)
                    {
                        if (ModifiedSourceTables.Any(x => NameWithSchema.Parse(x.TableName) == NameWithSchema.Parse(item.Name) && x.IsChecked))
                        {
                            var nm = NameWithSchema.Parse(item.Name);
                            if (nm.Schema == oldSchema)
                                nm = new NameWithSchema(newSchema, nm.Name);
                            item.Name = nm.ToStructuredString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the source names that GetSingleSchema uses. Flat mode takes the primary source
        /// of each flat table that has one; related mode takes the checked exported items of a
        /// database source.
        /// </summary>
        List<NameWithSchema> EnumSourceNames()
        {
            List<NameWithSchema> lst = new List<NameWithSchema>();

            if (IsFlatSynchronization)
            {
                foreach (var tm in FlatTables)
                {
                    if (tm.PrimarySource != null)
                    {
                        string nm = tm.PrimarySource.Name;
                        lst.Add(NameWithSchema.Parse(nm));
                    }
                }
            }
            else
            {
                if (Source is DatabaseDataTransferTablespace)
                {
                    foreach (var item in (Source as DatabaseDataTransferTablespace).ExportedItems)
                    {
                        if (ModifiedSourceTables.Any(x => NameWithSchema.Parse(x.TableName) == NameWithSchema.Parse(item.Name) && x.IsChecked))
                        {
                            lst.Add(NameWithSchema.Parse(item.Name));
                        }
                    }
                }
            }
            return lst;
        }

        /// <summary>
        /// Takes every flat table, including those with UseInFlatSynchronization off, or every
        /// table of the mapping model.
        /// </summary>
        List<NameWithSchema> EnumTargetNames()
        {
            List<NameWithSchema> lst = new List<NameWithSchema>();

            if (IsFlatSynchronization)
            {
                foreach (var tm in FlatTables)
                {
                    lst.Add(tm.FullName);
                }
            }
            else
            {
                foreach (var tm in RdsMappingModel.Tables)
                {
                    lst.Add(tm.FullName);
                }
            }
            return lst;
        }

        /// <summary>
        /// Renames oldSchema to newSchema in the full names of the same tables that EnumTargetNames
        /// lists.
        /// </summary>
        void ReplaceTargetSchemas(string oldSchema, string newSchema)
        {

            if (IsFlatSynchronization)
            {
                foreach (var tm in FlatTables)
                {
                    if (tm.FullName?.Schema == oldSchema)
                        tm.FullName = new NameWithSchema(newSchema, tm.FullName.Name);
                }
            }
            else
            {
                foreach (var tm in RdsMappingModel.Tables)
                {
                    if (tm.FullName.Schema == oldSchema)
                        tm.FullName = new NameWithSchema(newSchema, tm.FullName.Name);
                }
            }
        }

        /// <summary>
        /// Distinct schemas of the given names; null names and null schemas are skipped.
        /// </summary>
        private HashSet<string> EnumSchemas(List<NameWithSchema> names)
        {
            HashSet<string> schemas = new HashSet<string>();
            foreach (var nm in names)
            {
                if (nm?.Schema != null)
                    schemas.Add(nm.Schema);
            }
            return schemas;
        }

        /// <summary>
        /// Target counterpart of GetSourceReplacementValue, using the target chooser and the target
        /// table schemas, with the connection string check on.
        /// </summary>
        public string GetTargetReplacementValue()
        {
            return GetReplacementValue(TargetDatabaseModel,
                GetSingleSchema(EnumTargetNames()));
        }

        /// <summary>
        /// Reached after every target structure load and turns background compilation on
        /// permanently before recompiling.
        /// </summary>
        void NotifyLoadedTargetModel()
        {
            _backgroundCompilationEnabled = true;
            NotifyChanged("TargetTableNames");
            GenerateInfoCompilation();
        }

        /// <summary>
        /// Compiles the current model into a DataSyncSqlModel against the target connection, or
        /// against the shell's default connection when the target gives none, and passes the result
        /// to each mapping table. Any exception, for example from an unfinished model, is caught,
        /// and null is passed to the tables instead.
        /// </summary>
        void GenerateInfoCompilation()
        {
            if (!_backgroundCompilationEnabled)
                return;
            try
            {
                SyncModel syncModel = GenerateSyncModel();

                IShellContext sctx = TeldaVanScripting.CreateShellContext();
                var sqlModel = new DataSyncSqlModel(syncModel, sctx, true, 
                    TargetDatabaseModel.GetDbShellConnection() ?? sctx.GetDefaultConnection());
                
                LoadCompiledInfo(syncModel, sqlModel);
            }
            catch (Exception)
            {
                LoadCompiledInfo(null, null);
            }
        }

        void LoadCompiledInfo(SyncModel syncModel, DataSyncSqlModel sqlModel)
        {
            // Flat tables are copied to a list first, so the loop is unaffected if the collection
            // changes while the tables take in the compiled info.
            foreach (var tm in (IsFlatSynchronization ? FlatTables.ToList() : RdsMappingModel.Tables))
            {
                tm.LoadCompiledInfo(syncModel, sqlModel);
            }
        }


        /// <summary>
        /// Includes the template replace directives and honours CreateProcedure, then opens the SQL
        /// in a new window.
        /// </summary>
        void GenerateSqlInNewWindow()
        {
            var sql = GenerateSql(addCurrentReplaces: true, allowCreateProcedure: true);
            MainWindow.MainWindowModel.Instance.NewSqlWindow(sql, null, false, null, true, false);
        }

        void GenerateDbShellCmd()
        {
            // Passes GenerateDbShell as the generator for the window the job opens.
            Job.OpenDbShellWindow(GenerateDbShell);
        }

        /// <summary>
        /// Builds the DbShell model from the current state. tableFilter limits which target is
        /// actually written, while every other target stays in the model.
        /// </summary>
        SyncModel GenerateSyncModel(RdsMappingTable tableFilter = null)
        {
            SyncModel syn = new SyncModel();
            syn.IsFlatSync = this.IsFlatSynchronization;
            syn.AllowBulkCopy = this.AllowBulkCopy;

            foreach (var src in SourceTables)
            {
                // Flat mode includes every source table; related mode only checked ones. Tables
                // without a DbShell source are skipped.
                if (IsFlatSynchronization || src.IsChecked)
                {
                    Source rsrc = src.GetRdsSource();
                    if (rsrc != null)
                        syn.Sources.Add(rsrc);
                }
            }

            foreach (var tm in IsFlatSynchronization ? FlatTables.ToList() : RdsMappingModel.Tables)
            {
                // Flat mode uses only flat tables marked for use, related mode uses every mapping
                // table; a table that returns no target adds neither a target nor references.
                if (!IsFlatSynchronization || tm.UseInFlatSynchronization)
                {
                    Target ta = tm.GetRdsTarget();
                    if (ta != null)
                    {
                        syn.Targets.Add(ta);
                        syn.TargetReferences.AddRange(tm.GetRdsReferences());
                        // Targets other than the filter table keep their place and references but
                        // get a lifetime handler with Delete, Insert and Update all off.
                        if (tableFilter != null && tm != tableFilter)
                        {
                            ta.LifetimeHandler = new SimpleLifetimeHandler
                                {
                                    Delete = false,
                                    Insert = false,
                                    Update = false,
                                };
                        }
                    }
                }
            }

            // Logging is optional; a null handler adds nothing.
            var logHandler = LogSettingsModel.CreateDbShellLogHandler();
            if (logHandler != null)
                syn.LogHandlers.Add(logHandler);

            syn.SqlPrologBeforeBeginTransaction = SqlPrologBefore;
            syn.SqlPrologAfterBeginTransaction = SqlPrologAfter;
            syn.SqlEpilogBeforeCommitTransaction = SqlEpilogBefore;
            syn.SqlEpilogAfterCommitTransaction = SqlEpilogAfter;

            // Each template name is applied only when it is non-empty, and it is passed with the
            // (@NOQUOTE) prefix as the schema replacement.
            if (UseTemplatesInsteadOfDatabaseNames)
            {
                if (!string.IsNullOrEmpty(SourceDatabaseTemplateName))
                {
                    syn.ReplaceSouceSchemaByTemplate("(@NOQUOTE)" + SourceDatabaseTemplateName);
                }
                if (!string.IsNullOrEmpty(TargetDatabaseTemplateName))
                {
                    syn.ReplaceTargetSchemaByTemplate("(@NOQUOTE)" + TargetDatabaseTemplateName);
                }
            }

            // Copies each designer parameter's name, SQL type and default value into the model.
            foreach (var pm in ParametersModel.Parameters)
            {
                syn.Parameters.Add(new Parameter
                        {
                            Name = pm.Name,
                            DataType = pm.SqlDataType,
                            DefaultValue = pm.DefaultValue
                        });
            }

            return syn;
        }

        /// <summary>
        /// Returns a CreateProcedure command when CreateProcedure is set and allowed, or when
        /// forced; otherwise it returns a Run command.
        /// </summary>
        DataSyncScriptable GenerateDbShellScriptable(bool forceCreateProcedure = false, bool forceOverwriteExisting = false, 
            string editorInfo = null, bool allowCreateProcedure = true)
        {
            if ((allowCreateProcedure && CreateProcedure) || forceCreateProcedure)
            {
                // ProcedureName is parsed as a structured identifier and reduced to schema and
                // name. A name that gives null throws the DBSH-00000 error instead.
                var nm = StructuredIdentifier.Parse(ProcedureName)?.ToNameWithSchema();
                if (nm != null)
                {
                    CreateProcedure sync = new CreateProcedure();
                    sync.UseTransaction = this.UseTransaction;
                    sync.ProcName = nm.Name;
                    sync.ProcSchema = nm.Schema;
                    sync.EditorInfo = editorInfo;
                    // Null when the step has no owning document, for example when it belongs only
                    // to a job.
                    sync.Connection = this.DocumentModel?.RelatedConnection?.ProviderString;
                    sync.OverwriteExisting = OverwriteProcedure || forceOverwriteExisting;
                    return sync;
                }
                else
                    throw new Exception("DBSH-00000 Procedure name not defined");
            }
            else
            {
                return GenerateDbShellRun(editorInfo);
            }
        }

        /// <summary>
        /// Builds a Run command with the document's connection, the transaction setting and the
        /// current parameter values.
        /// </summary>
        DataSyncScriptable GenerateDbShellRun(string editorInfo = null)
        {
            Run run = new Run();
            run.Connection = DocumentModel?.RelatedConnection?.ProviderString;
            run.EditorInfo = editorInfo;
            run.UseTransaction = this.UseTransaction;
            foreach (var p in ParametersModel.Parameters)
            {
                // Only parameters with an actual value are passed. Each value is wrapped in single
                // quotes with embedded quotes doubled; for example it's becomes 'it''s'.
                if (p.ActualValue != null)
                {
                    run.Parameters.Add(new ParameterValue
                    {
                        Name = p.Name,
                        Value = "'" + p.ActualValue.Replace("'", "''") + "'"
                    });
                }
            }
            return run;
        }

        /// <summary>
        /// Produces the SQL Server script for the step. The replace directives are added only when
        /// asked for and when templates are enabled.
        /// </summary>
        public string GenerateSql(bool forceCreateProcedure = false, bool forceOverwriteExisting = false, 
            string editorInfo = null, 
            bool addCurrentReplaces = false,
            RdsMappingTable tableFilter = null,
            bool allowCreateProcedure = true)
        {
            var priorSqlContext = TeldaVanScripting.CreateShellContext();
            // The sync model runs into the parent context before the child context is created from
            // it. The child context, in which the scriptable generates its SQL, sees whatever that
            // run set up.
            GenerateSyncModel(tableFilter).Run(priorSqlContext);

            var scriptable = GenerateDbShellScriptable(forceCreateProcedure, forceOverwriteExisting, editorInfo, allowCreateProcedure);

            var sqlContext = priorSqlContext.CreateChildContext();
            // The scriptable's connection, which comes from the document's related connection,
            // becomes the child context's default connection.
            sqlContext.SetDefaultConnection(scriptable.Connection);
            
            var sql = scriptable.GenerateSql(SqlServerDatabaseFactory.Instance, sqlContext);
            // Each directive is put in front of the SQL, so when both templates are set the target
            // line comes first, then the source line, then the script.
            if (addCurrentReplaces && UseTemplatesInsteadOfDatabaseNames)
            {
                if (!string.IsNullOrEmpty(SourceDatabaseTemplateName))
                {
                    string repl = $"--# replace \"{SourceDatabaseTemplateName}\" \"{GetSourceReplacementValue()}\"\n";
                    sql = repl + sql;
                }
                if (!string.IsNullOrEmpty(TargetDatabaseTemplateName))
                {
                    string repl = $"--# replace \"{TargetDatabaseTemplateName}\" \"{GetTargetReplacementValue()}\"\n";
                    sql = repl + sql;
                }
            }
            return sql;
        }

        public override IRunnable GenerateDbShell(JobErrorList errors, bool generateUsageStats)
        {
            // The base override forwards with no table filter, so every target is written.
            return GenerateDbShell(errors, generateUsageStats, null);
        }

        /// <summary>
        /// The batch loads the RelatedDataSync module, adds the source prolog, the sync model, the
        /// Run or CreateProcedure command and the source epilog, in that order.
        /// </summary>
        public IRunnable GenerateDbShell(JobErrorList errors, bool generateUsageStats, RdsMappingTable tableFilter)
        {
            Batch batch = new Batch();
            batch.Commands.Add(new LoadModule { File = "DbShell.RelatedDataSync.dll" });
            Source.GenerateDbShellProlog(batch, null);

            SyncModel syn = GenerateSyncModel(tableFilter);
            batch.Commands.Add(syn);
            batch.Commands.Add(GenerateDbShellScriptable(false, false, null, true));
            Source.GenerateDbShellEpilog(batch, null);

            // Records the mode and the number of tables in the active mode when usage stats are
            // asked for.
            if (generateUsageStats)
                UsageStats.Add("RelatedDataSyncStep").Set("IsFlat", IsFlatSynchronization).
                    Set("TableCount", IsFlatSynchronization ? FlatTables.Count : RdsMappingModel.Tables.Count);
            return batch;
        }

        public RdsMappingViewModel RdsMappingModel { get; private set; }

        public override string GetDefaultName()
        {
            return "Data synchronization";
        }

        public override string StepImage
        {
            get
            {
                return "/Images/datasync_small.png";
            }
        }

        /// <summary>
        /// The owning document if one is set, otherwise the job, otherwise null.
        /// </summary>
        public DocumentViewModel ParentDocumentModel
        {
            get
            {
                if (DocumentModel != null)
                    return DocumentModel;
                if (Job != null)
                    return Job;
                return null;
            }
        }

        /// <summary>
        /// Public field, null when the step belongs only to a job; ParentDocumentModel then falls
        /// back to Job.
        /// </summary>
        public RelatedDataSyncViewModel DocumentModel;

        protected override int TabSummaryIndex
        {
            get
            {
                return 6;
            }
        }
    }
}
