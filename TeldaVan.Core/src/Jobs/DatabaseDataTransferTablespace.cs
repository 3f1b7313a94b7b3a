/*
 * Makes a database one side of a data transfer job: the user picks all or chosen tables and views
 * of a connection, the code sums up the pick, and it builds DbShell sources and targets for each
 * mapping. DatabaseDataTransferTablespace owns the connection chooser, the two selection lists and
 * the batch settings. It loads the connection's analysed structure in the background and raises
 * change notifications when the structure, the search text or the selection changes.
 * DatabaseChooserItem wraps one name so a list row can read and toggle its check mark in the
 * tablespace's lists. TableDataTransferSource and TableDataTransferTarget match a mapping's input
 * or output name against the same structure; the target checks its auto, create or fill mode,
 * using its own settings under detailed mapping and the batch settings otherwise. Changing a batch
 * setting makes every table target in the job's simple mappings check itself again.
 */
using TeldaVan.Core.AppObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TeldaVan.Core.Utility;
using System.Threading.Tasks;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Common;
using DbShell.Core;
using TeldaVan.Core.DialogModels;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Jobs
{
    public class DatabaseDataTransferTablespace : DataTransferTablespaceModel
    {

        /// <summary>
        /// Set while RefreshModelTask runs; LoadStructure reads it so that a connection that
        /// already has analysed data does not start a second analysis while one is running.
        /// </summary>
        bool _isLoading = false;
        /// <summary>
        /// Set when the last structure analysis threw; while it is true, Structure hands out an
        /// empty DatabaseInfo, and the next RefreshModelTask clears it.
        /// </summary>
        bool _isError = false;

        [XmlSubElem("Database")]
        public DatabaseChooserModel DatabaseModel { get; private set; }

        public string SearchTablesText { get; set; }
        public ICommand SearchTablesCommand { get; private set; }
        public string SearchViewsText { get; set; }
        public ICommand SearchViewsCommand { get; private set; }

        /// <summary>
        /// Selection modes: false means every table (or view) is used, true means only the names in
        /// the matching selected list. Tables start in all mode and views in selected mode, so with
        /// an empty view list no view is exported until one is checked.
        /// </summary>
        public bool _selectTables = false;
        public bool _selectViews = true;

        /// <summary>
        /// The checked names. CheckTable and CheckView keep them free of duplicates, and the lists
        /// keep their content when the mode flips back to all.
        /// </summary>
        List<NameWithSchema> _selectedTables = new List<NameWithSchema>();
        List<NameWithSchema> _selectedViews = new List<NameWithSchema>();

        public DatabaseDataTransferTablespace(DataTransferStep dataTransfer, bool isTarget): base (dataTransfer)
        {
            DatabaseModel = new DatabaseChooserModel();
            DatabaseModel.DatabaseChanged += new Action(DatabaseModel_DatabaseChanged);

            // IsSource is always the opposite of IsTarget; ShortSummary and InfoText use IsSource
            // to pick their wording.
            IsTarget = isTarget;
            IsSource = !isTarget;
            // The settings object holds a reference back to this tablespace so its ChangedOutput
            // can reach the job's mappings.
            BatchSettings = new DatabaseDataTransferBatchMappingSettings(this);
            // Both search commands only store the text and raise a change for the list, so the
            // Tables or Views getter filters again on its next read.
            SearchTablesCommand = new RelayCommand((p) => { FilterTablesCollection(p.ToString()); });
            SearchViewsCommand = new RelayCommand((p) => { FilterViewsCollection(p.ToString()); });
        }

        private void FilterViewsCollection(string text)
        {
            SearchViewsText = text;
            NotifyChanged("Views");
        }

        private void FilterTablesCollection(string text)
        {
            SearchTablesText = text;
            NotifyChanged("Tables");
        }


        [XmlSubElem]
        public DatabaseDataTransferBatchMappingSettings BatchSettings { get; private set; }

        public override object BatchMappingSettings
        {
            get { return BatchSettings; }
        }

        public bool IsTarget { get; private set; }

        public bool IsSource { get; private set; }

        public override string Summary
        {
            get
            {
                // Starts with the connection's friendly name and appends the picked tables, then
                // the picked views, but only for a list that is in selected mode and not empty.
                // For example, connection Prod with two checked tables and one checked view Orders
                // gives "Prod 2 tables view Orders".
                string s = DatabaseModel.Connection.UserFriendlyName;

                if (_selectTables)
                {
                    if (_selectedTables.Count > 0)
                    {
                        if (_selectedTables.Count == 1)
                        {
                            s += " table " + _selectedTables[0].Name;
                        }
                        else
                        {
                            s += " " + _selectedTables.Count + " tables";
                        }
                    }

                }
                if (_selectViews)
                {
                    if (_selectedViews.Count > 0)
                    {
                        if (_selectedViews.Count == 1)
                        {
                            s += " view " + _selectedViews[0].Name;
                        }
                        else
                        {
                            s += " " + _selectedViews.Count + " views";
                        }
                    }
                }
                return s;
            }
        }

        public override string ShortSummary
        {
            get
            {
                // Returns the first case that applies: the checked tables; then, for a source
                // only, the checked views; then, for a source in all-tables mode, the count of
                // tables in the structure; and last the connection name. A source with all tables
                // and no checked views over a 12-table database shows "12 tables".
                if (_selectTables)
                {
                    if (_selectedTables.Count > 0)
                    {
                        if (_selectedTables.Count == 1)
                        {
                            return "Table " + _selectedTables[0].Name;
                        }
                        else
                        {
                        return _selectedTables.Count + " tables";
                        }
                    }
                }
                if (IsSource && _selectViews)
                {
                    if (_selectedViews.Count > 0)
                    {
                        if (_selectedViews.Count == 1)
                        {
                            return "View " + _selectedViews[0].Name;
                        }
                        else
                        {
                        return _selectedViews.Count + " views";
                        }
                    }
                }
                if (!_selectTables && IsSource) return Structure.Tables.Count + " tables";

                return DatabaseModel.Connection.UserFriendlyName;
            }
        }

        /// <summary>
        /// LoadStructure is async void and returns at its first await, so the notifications below
        /// can run before a new analysis finishes; RefreshModelTask raises Tables and Views again
        /// once it ends.
        /// </summary>
        void DatabaseModel_DatabaseChanged()
        {
            LoadStructure();
            DataTransfer.Modify();
            NotifyChangedTablespace(true);
            NotifyChanged("Tables");
            NotifyChanged("Views");
        }

        /// <summary>
        /// Builds the item list used for both export and import. Each table or view is wrapped in a
        /// DatabaseChooserItem only so its check mark can be read from the selected lists.
        /// </summary>
        private List<TablespaceItem> GetTablesItems()
        {
            List<TablespaceItem> res = new List<TablespaceItem>();

            // With "all tables" every table is exported, whatever the search shows. Otherwise only the checked ones
            // are. Views follow the same rule through _selectViews.
            var struc = Structure;
            if (struc == null) return res;
            var tbls = struc.Tables.Select(x => new DatabaseChooserItem(this, x.FullName)).ToList();
            if (_selectTables)
            {
                tbls = tbls.Where(x => x.IsCheckedTable).ToList();
            }

            res.AddRange(tbls.Select(x => new TablespaceItem(DataTransfer) { Name = x.Name, Image = "/Images/tablesmall.png", SimpleName = x.SimpleName }));

            // Views without QueryInfo are left out, the same as in the Views list shown for
            // choosing.
            var vws = struc.Views.Where(x => x.QueryInfo != null).Select(x => new DatabaseChooserItem(this, x.FullName)).ToList();
            if (_selectViews)
            {
                vws = vws.Where(x => x.IsCheckedView).ToList();
            }

            res.AddRange(vws.Select(x => new TablespaceItem(DataTransfer) { Name = x.Name, Image = "/Images/viewsmall.png", SimpleName = x.SimpleName }));

            return res;
        }

        /// <summary>
        /// Export and import return the same list, built fresh on each read, so a target follows
        /// the same selection rules as a source.
        /// </summary>
        public override List<TablespaceItem> ExportedItems
        {
            get
            {
                return GetTablesItems();
            }
        }

        public override List<TablespaceItem> ImportedItems
        {
            get
            {
                return GetTablesItems();
            }
        }

        public override string ToString()
        {
            return "Database";
        }

        /// <summary>
        /// With no connection nothing happens. When analysed data exists it is published at once,
        /// and an analysis runs only if the structure was never updated and no load is running;
        /// without analysed data an analysis always starts.
        /// </summary>
        async void LoadStructure()
        {
            var conn = DatabaseModel.Connection;
            if (conn == null) return;

            if (conn.HasAnalysedData)
            {
                LoadData();
                if (!conn.AnalysedData.LastUpdateStructure.HasValue && !_isLoading)
                {
                    await RefreshModelTask();
                }
            }
            else
            {
                await RefreshModelTask();
            }
        }

        private void LoadData()
        {
            NotifyChanged("Tables");
            NotifyChanged("Views");
            NotifyChanged("ShortSummary");
        }


        /// <summary>
        /// Any exception from the analysis is caught and kept only in _isError, so callers see an
        /// empty structure rather than a failure. The finally block clears the wait message and
        /// raises Tables, Views and ShortSummary again whether or not the analysis succeeded.
        /// </summary>
        async Task RefreshModelTask()
        {
            try
            {
                _isLoading = true;
                _isError = false;
                SetWaitMessage("Loading database structure");
                await TeldaVan.Core.Project.DatabaseConnection.GetConnection(DatabaseModel.Connection).InitialAnalyse();
            }
            catch
            {
                _isError = true;
            }
            finally
            {
                _isLoading = false;
                ClearWaitMessage();
                LoadData();
            }
        }

        /// <summary>
        /// On an error, with no connection or with no analysed data, this returns a new empty
        /// DatabaseInfo instead of null, so callers can read its tables and views at once;
        /// otherwise it returns the connection's analysed structure.
        /// </summary>
        public DatabaseInfo Structure
        {
            get
            {
                if (_isError) return new DatabaseInfo();
                var conn = DatabaseModel.Connection;
                if (conn == null || conn.AnalysedData == null) return new DatabaseInfo();
                return conn.AnalysedData.Structure;
            }
        }


        /// <summary>
        /// Each read creates new DatabaseChooserItem wrappers. They hold no state, so check marks
        /// survive a new filter because they live in _selectedTables.
        /// </summary>
        public List<DatabaseChooserItem> Tables
        {
            get
            {
                var struc = Structure;
                if (struc == null) return new List<DatabaseChooserItem>();
                // Tables follow the current search text, so the choosable list shrinks while a
                // search is active.
                return struc.Tables.Where(x => AppObject.QuickSearchTest(SearchTablesText, x.ToString())).Select(x => new DatabaseChooserItem(this, x.FullName)).ToList();
            }
        }

        /// <summary>
        /// IsAllTables and IsSelectedTables are two views of the one flag _selectTables. Only
        /// IsSelectedTables carries the XmlElem attribute, and either setter raises both properties
        /// so the two bound values stay in step.
        /// </summary>
        public bool IsAllTables
        {
            get { return !_selectTables; }
            set
            {
                _selectTables = !value;
                ChangedSelectTables();
            }
        }

        [XmlElem]
        public bool IsSelectedTables
        {
            get { return _selectTables; }
            set
            {
                _selectTables = value;
                ChangedSelectTables();
            }
        }

        /// <summary>
        /// Returns the live list itself, which TableDataTransferSource.TestExists also reads.
        /// </summary>
        [XmlCollection(typeof(NameWithSchema))]
        public List<NameWithSchema> SelectedTables
        {
            get { return _selectedTables; }
        }

        private void ChangedSelectTables()
        {
            NotifyChanged("IsAllTables");
            NotifyChanged("IsSelectedTables");
            NotifyChangedTablespace(false);
        }

        public bool IsCheckedTable(NameWithSchema name)
        {
            return _selectedTables.Contains(name);
        }

        /// <summary>
        /// Adds on true only when the name is absent, and removes on false. When selected mode is
        /// on and exactly one table remains, its Name becomes the job's predefined single output
        /// name; any other count, or all mode, clears it. Checking Orders alone sets "Orders", and
        /// checking a second table resets it to null.
        /// </summary>
        public void CheckTable(NameWithSchema name, bool value)
        {
            if (value && !_selectedTables.Contains(name))
                _selectedTables.Add(name);
            if (!value)
                _selectedTables.Remove(name);

            if (_selectTables && _selectedTables.Count == 1)
            {
                DataTransfer.SetPredefinedSingleOutputName(_selectedTables[0].Name);
            }
            else
            {
                DataTransfer.SetPredefinedSingleOutputName(null);
            }

            NotifyChangedTablespace(false);
        }

        public List<DatabaseChooserItem> Views
        {
            get
            {
                var struc = Structure;
                if (struc == null) return new List<DatabaseChooserItem>();
                return struc.Views.Where(x => AppObject.QuickSearchTest(SearchViewsText, x.FullName.ToString()) && x.QueryInfo!=null).Select(x => new DatabaseChooserItem(this, x.FullName)).ToList();
            }
        }

        /// <summary>
        /// Same pairing as the table flags, over _selectViews.
        /// </summary>
        public bool IsAllViews
        {
            get { return !_selectViews; }
            set
            {
                _selectViews = !value;
                ChangedSelectViews();
            }
        }

        [XmlElem]
        public bool IsSelectedViews
        {
            get { return _selectViews; }
            set
            {
                _selectViews = value;
                ChangedSelectViews();
            }
        }

        [XmlCollection(typeof(NameWithSchema))]
        public List<NameWithSchema> SelectedViews
        {
            get { return _selectedViews; }
        }

        private void ChangedSelectViews()
        {
            NotifyChanged("IsAllViews");
            NotifyChanged("IsSelectedViews");
            NotifyChangedTablespace(false);
        }

        public bool IsCheckedView(NameWithSchema name)
        {
            return _selectedViews.Contains(name);
        }

        /// <summary>
        /// Mirrors CheckTable but leaves the predefined single output name alone.
        /// </summary>
        public void CheckView(NameWithSchema name, bool value)
        {
            if (value && !_selectedViews.Contains(name))
                _selectedViews.Add(name);
            if (!value)
                _selectedViews.Remove(name);
            NotifyChangedTablespace(false);
        }

        public override DataTransferTarget CreateTarget(DataTransferMapping mapping)
        {
            return new TableDataTransferTarget(mapping, this);
        }

        /// <summary>
        /// Each source constructor gets a null for the part it lacks: this one passes no input
        /// name, and the string overload below passes no mapping.
        /// </summary>
        public override DataTransferSource CreateSource(DataTransferMapping mapping)
        {
            return new TableDataTransferSource(mapping, null, this);
        }

        public override DataTransferSource CreateSource(string inputName)
        {
            return new TableDataTransferSource(null, inputName, this);
        }

        public override string TypeName
        {
            get
            {
                return "Database";
            }
        }

        /// <summary>
        /// Looks the input name up as a table first and then as a view, so a table wins when both
        /// match. The DbShell object gets the matched object's schema and name, the DbShell
        /// connection and the linked-database info. If neither matches, an error is added and null
        /// is returned, so callers must check for null.
        /// </summary>
        public override ITabularDataSource CreateDbShellSource(DataTransferMapping map, JobErrorList errors, string fileNameOverride = null)
        {
            var tableprop = Structure.FindTableLike(map.InputName);
            if (tableprop != null)
            {
                Table source = new Table();
                source.Schema = tableprop.Schema;
                source.Name = tableprop.Name;
                source.Connection = GetDbShellConnection();
                source.LinkedInfo = LinkedInfo;
                return source;
            }
            var viewprop = Structure.FindViewLike(map.InputName);
            if (viewprop != null)
            {
                DbShell.Core.View source = new DbShell.Core.View();
                source.Schema = viewprop.Schema;
                source.Name = viewprop.Name;
                source.Connection = GetDbShellConnection();
                source.LinkedInfo = LinkedInfo;
                return source;
            }

            errors.Add(String.Format("Source {0} doesn' exist", map.InputName));
            return null;
        }

        string GetDbShellConnection()
        {
            return DatabaseModel.GetDbShellConnection();
        }

        /// <summary>
        /// Null when no connection is chosen; otherwise the connection's linked-database info,
        /// which is passed on to every DbShell source and target built here.
        /// </summary>
        public LinkedDatabaseInfo LinkedInfo { get {
            return DatabaseModel.Connection != null ? DatabaseModel.Connection.LinkedInfo : null;
        } 
        }

        public override DbShell.Common.ITabularDataTarget CreateDbShelTarget(DataTransferMapping map, JobErrorList errors, CopyTable copy)
        {
            TableDataTransferTarget target = (TableDataTransferTarget) map.Target;
            if (String.IsNullOrEmpty(map.OutputName))
            {
                errors.Add(String.Format("Output name not defined for input {0}", map.InputName));
                return null;
            }

            // tableprop is used only by FillTable; the two create modes use the schema and name
            // parsed from the output name.
            var tableprop = Structure.FindTableLike(map.OutputName);
            var fullname = NameWithSchema.Parse(map.OutputName);

            // Under detailed mapping the mapping's own target supplies the mode and options, and
            // column mapping is forced to ByName; otherwise BatchSettings supplies them. Bulk copy
            // always follows the batch setting.
            DatabaseTablespaceTargetMode targetMode = DataTransfer.IsDetailedMapping?target.TargetMode:BatchSettings.TargetMode;
            copy.TargetMapMode = DataTransfer.IsDetailedMapping ? DbShell.Driver.Common.AbstractDb.TargetColumnMapMode.ByName : BatchSettings.TargetMapMode;
            copy.AllowBulkCopy = BatchSettings.AllowBulkCopy;

            // Auto creates the table or reuses an existing one (UseIfExists) and may clear it
            // first. CreateTable builds a new table, drops an existing one only when DropIfExists
            // is set, and never sets CleanTarget. FillTable writes into the existing table, taking
            // schema and name from the structure match. Any other mode returns null.
            switch (targetMode)
	        {
                case DatabaseTablespaceTargetMode.Auto:
                    copy.CleanTarget = DataTransfer.IsDetailedMapping ? target.ClearBeforeImport : BatchSettings.ClearBeforeImport;
                    return new CreateTable() { Schema = fullname.Schema, Name = fullname.Name, Connection = GetDbShellConnection(), LinkedInfo = LinkedInfo, UseIfExists=true };

                case DatabaseTablespaceTargetMode.CreateTable:
                    return new CreateTable() { Schema = fullname.Schema, Name = fullname.Name, Connection = GetDbShellConnection(), DropIfExists = DataTransfer.IsDetailedMapping ? target.DropIfExists : BatchSettings.DropIfExists, LinkedInfo = LinkedInfo };

                case DatabaseTablespaceTargetMode.FillTable:
                    copy.CleanTarget = DataTransfer.IsDetailedMapping ? target.ClearBeforeImport : BatchSettings.ClearBeforeImport;
                    return new Table() { Schema = tableprop.Schema, Name = tableprop.Name, Connection = GetDbShellConnection(),LinkedInfo=LinkedInfo};
	        }
            return null;
        }

        public override string InfoText
        {
            get
            {
                if (IsSource) return "One or more tables or views in current or other database within defined connections";
                return "Current database or database within defined connections";
            }
        }

        public NormalizedDatabaseConnectionInfo GetNormalizedConnectionInfo()
        {
            return DatabaseModel.GetNormalizedConnectionInfo();
        }
    }


    /// <summary>
    /// Holds the target options shared by all mappings when the job does not use detailed mapping;
    /// CreateDbShelTarget and each TableDataTransferTarget read them in that case.
    /// </summary>
    public class DatabaseDataTransferBatchMappingSettings: ViewModelBase
    {
        DatabaseTablespaceTargetMode _targetMode;
        bool _dropIfExists;
        bool _clearBeforeImport;
        DatabaseDataTransferTablespace _tablespace;
        TargetColumnMapMode _targetMapMode;
        private bool _allowBulkCopy = true;

        public DatabaseDataTransferBatchMappingSettings(DatabaseDataTransferTablespace tablespace)
        {
            _tablespace = tablespace;
        }

        [XmlElem]
        public DatabaseTablespaceTargetMode TargetMode 
        { 
            get { return _targetMode; } 
            set 
            {
                _targetMode = value;
                ChangedOutput();
            }
        }
        [XmlElem]
        public bool DropIfExists 
        {
            get { return _dropIfExists; }
            set
            {
                _dropIfExists = value;
                ChangedOutput();
            } 
        }

        [XmlElem]
        public bool ClearBeforeImport
        {
            get { return _clearBeforeImport; }
            set
            {
                _clearBeforeImport = value;
                ChangedOutput();
            }
        }

        [XmlElem]
        public TargetColumnMapMode TargetMapMode
        {
            get { return _targetMapMode; }
            set
            {
                _targetMapMode = value;
                ChangedOutput();
            }
        }

        /// <summary>
        /// Unlike the other settings, its setter raises only its own change and does not make the
        /// targets check again, since target validation does not read it.
        /// </summary>
        [XmlElem]
        public bool AllowBulkCopy
        {
            get { return _allowBulkCopy; }
            set
            {
                _allowBulkCopy = value;
                NotifyChanged("AllowBulkCopy");
            }
        }

        public bool VisibleMapMode
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Raises all four validated options again, then makes each table target among the job's
        /// simple mappings match its table, error and action text again, because those read the
        /// batch values when mapping is not detailed. Mappings whose target is of another type are
        /// skipped.
        /// </summary>
        public void ChangedOutput()
        {
            NotifyChanged("TargetMode");
            NotifyChanged("DropIfExists");
            NotifyChanged("ClearBeforeImport");
            NotifyChanged("TargetMapMode");

            foreach (DataTransferMapping map in _tablespace.DataTransfer.SimpleMappings)
            {
                var target = map.Target as TableDataTransferTarget;
                if (target != null)
                {
                    target.ChangedOutput();
                }
            }
        }

    }


    public class TableDataTransferTarget : DataTransferTarget
    {
        DatabaseDataTransferTablespace _tablespace;
        /// <summary>
        /// The structure's table matching OutputName, or null. It is looked up in the constructor
        /// and again only in ChangedOutput.
        /// </summary>
        TableInfo _table;

        DatabaseTablespaceTargetMode _targetMode;
        bool _dropIfExists;
        bool _clearBeforeImport;
        string _errorMessage;
        string _actionText;
 
        /// <summary>
        /// The constructor matches the table but does not run CheckErrors, so ErrorMessage and
        /// ActionText stay null until ChangedOutput is first called.
        /// </summary>
        public TableDataTransferTarget(DataTransferMapping mapping, DatabaseDataTransferTablespace tablespace):base(mapping)
        {
            _tablespace = tablespace;
            _table = Structure.FindTableLike(OutputName);
        }

        /// <summary>
        /// Clears the error, then picks the mode the same way as CreateDbShelTarget. A missing
        /// output name, an existing table under CreateTable without DropIfExists, or a missing
        /// table under FillTable sets _errorMessage and leaves _actionText unchanged; ActionText
        /// then shows the error. Example: CreateTable, Orders exists, DropIfExists false gives
        /// "Target table already exists".
        /// </summary>
        private void CheckErrors()
        {
            _errorMessage = null;
            if (String.IsNullOrEmpty(OutputName))
            {
                _errorMessage = "Output name not defined";
                return;
            }

            switch (_tablespace.DataTransfer.IsDetailedMapping?TargetMode:_tablespace.BatchSettings.TargetMode)                
            {
                case DatabaseTablespaceTargetMode.Auto:
                    _actionText=_table == null ? "Create table" : "Insert into existing";
                    break;
                case DatabaseTablespaceTargetMode.CreateTable:
                    if (_table != null)
                    {
                        if (!(_tablespace.DataTransfer.IsDetailedMapping ? DropIfExists : _tablespace.BatchSettings.DropIfExists))
                        {
                            _errorMessage = "Target table already exists";
                            return;
                        }
                    }

                    _actionText = "Create table";
                    break;
               
                case DatabaseTablespaceTargetMode.FillTable:
                    if (_table == null)
                    {
                        _errorMessage = "Target table doesn't exists";
                        return;
                    }
                    _actionText = "Insert into existing";
                    break;
            }
        }

        /// <summary>
        /// Needs to run after OutputName or any setting changes: it matches the table again, checks
        /// it again and raises the bound properties.
        /// </summary>
        public override void ChangedOutput()
        {
            _table = Structure.FindTableLike(OutputName);
            CheckErrors();    
            NotifyChanged("IsFixedTarget");
            NotifyChanged("ActionImage");
            NotifyChanged("ActionText");
            NotifyChanged("TargetMode");
            NotifyChanged("IsFixedTarget");
            
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
        }

        public DatabaseInfo Structure
        {
            get { return _tablespace.Structure; }
        }

        [XmlElem]
        public DatabaseTablespaceTargetMode TargetMode
        {
            get { return _targetMode; }
            set
            {
                _targetMode = value;
                ChangedOutput();
            }
        }
        [XmlElem]
        public bool DropIfExists
        {
            get { return _dropIfExists; }
            set
            {
                _dropIfExists = value;
                ChangedOutput();
            }
        }

        [XmlElem]
        public bool ClearBeforeImport
        {
            get { return _clearBeforeImport; }
            set
            {
                _clearBeforeImport = value;
                ChangedOutput();
            }
        }


        /// <summary>
        /// An unmatched table yields an empty TableInfo(null) rather than null.
        /// </summary>
        public override TableInfo TableStructure
        {
            get
            {
                if (_table == null) return new TableInfo(null);
                return _table;
            }
        }

        /// <summary>
        /// True when the output has to be an existing table: always for FillTable, for Auto only
        /// when the table already exists, and never for CreateTable.
        /// </summary>
        public override bool IsFixedTarget
        {
            get
            {
                switch (_tablespace.DataTransfer.IsDetailedMapping ? TargetMode : _tablespace.BatchSettings.TargetMode)
                {
                    case DatabaseTablespaceTargetMode.Auto:
                        return _table != null;
                    case DatabaseTablespaceTargetMode.CreateTable:
                        return false;
                    case DatabaseTablespaceTargetMode.FillTable:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// An error comes first, then a missing table shows the add image and an existing one the
        /// export image. The image does not look at the mode, so CreateTable over an existing table
        /// with DropIfExists also shows export.
        /// </summary>
        public override string ActionImage
        {
            get
            {
                if (_errorMessage != null) return "/Images/errorsmall.png";
                if (_table == null) return "/Images/addsmall.png";
                return "/Images/exportsmall.png";
            }
        }

        public override string ActionText
        {
            get
            {
                if (_errorMessage != null) return _errorMessage;
                return _actionText;
            }
        }

        /// <summary>
        /// Always false here, while the batch settings report true.
        /// </summary>
        public bool VisibleMapMode
        {
            get
            {
                return false;
            }
        }
        
    
    
    }

    /// <summary>
    /// Matches a mapping's input name as both a table and a view in the constructor; the matches
    /// are not looked up again later.
    /// </summary>
    public class TableDataTransferSource : DataTransferSource
    {
        DatabaseDataTransferTablespace _tablespace;
        TableInfo _table;
        ViewInfo _view;

        public TableDataTransferSource(DataTransferMapping mapping, string inputName, DatabaseDataTransferTablespace tablespace)
            : base(mapping, inputName)
        {
            _tablespace = tablespace;
            _table = Structure.FindTableLike(InputName);
            _view = Structure.FindViewLike(InputName);
        }

        public DatabaseInfo Structure
        {
            get { return _tablespace.Structure; }
        }

        /// <summary>
        /// Prefers the table. A view yields the table layout built from its QueryInfo, and anything
        /// else yields an empty TableInfo(null).
        /// </summary>
        public override TableInfo TableStructure
        {
            get
            {
                if (_table != null) return _table;
                if (_view != null && _view.QueryInfo != null)
                {
                    return _view.QueryInfo.ToTableInfo(false);
                }
                return new TableInfo(null);
            }
        }

        /// <summary>
        /// Checks both that the input matched and that the current selection includes it: a table
        /// needs all-tables mode or a place in SelectedTables, and a view the same against the view
        /// flags. When a table matched, the view is not checked; an unmatched name returns false.
        /// </summary>
        public override bool TestExists()
        {
            if (_table != null)
            {
                return _tablespace.IsAllTables || _tablespace.SelectedTables.Contains(_table.FullName);
            }
            if (_view != null)
            {
                return _tablespace.IsAllViews || _tablespace.SelectedViews.Contains(_view.FullName);
            }

            return false;
        }
    
    }

    /// <summary>
    /// Row wrapper over one name. Reading or setting a check box calls back into the parent's
    /// lists, so the item keeps no check state of its own and the same class serves both tables and
    /// views.
    /// </summary>
    public class DatabaseChooserItem
    {
        DatabaseDataTransferTablespace _parent;
        NameWithSchema _fullName;

        public DatabaseChooserItem(DatabaseDataTransferTablespace parent, NameWithSchema fullName)
        {
            _parent = parent;
            _fullName = fullName;
        }

        public bool IsCheckedTable
        {
            get
            {
                return _parent.IsCheckedTable(_fullName);
            }
            set
            {
                _parent.CheckTable(_fullName, value);
            }
        }

        public bool IsCheckedView
        {
            get
            {
                return _parent.IsCheckedView(_fullName);
            }
            set
            {
                _parent.CheckView(_fullName, value);
            }
        }

        /// <summary>
        /// Name is the NameWithSchema's text form and SimpleName only its Name part; GetTablesItems
        /// copies both into each TablespaceItem.
        /// </summary>
        public string Name
        {
            get { return _fullName.ToString(); }
        }

        public string SimpleName
        {
            get { return _fullName.Name; }
        }
    
    }
}
