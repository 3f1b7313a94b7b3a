/*
 * Edits the structure of one database table. The table is loaded into four observable collections
 * of editor objects: columns, indexes and keys (the primary key included), foreign keys and
 * checks. Each change to a collection attaches the editor back to this view model and sets a
 * modified flag, which puts an asterisk in the tab header. Saving or opening the SQL tab rebuilds
 * a TableInfo from the editors and passes it with the loaded table to DbDiffTool.PlanAlterTable,
 * then renders the plan as SQL. Save shows that script for confirmation, runs it, asks for a new
 * analysis and reloads the table.
 */
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.DbDiff;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.SqlServer;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace TeldaVan.Core.TableEditor
{
    /// <summary>
    /// Document tab for one table; the same class serves both existing tables and new tables that
    /// have no database object yet.
    /// </summary>
    public class TableEditorViewModel : ContentModels.DocumentViewModel
    {
        /// <summary>
        /// Name read back from XML through the TableName setter; it is used only by
        /// AfterDeserializeFromXml to look the table up again.
        /// </summary>
        private DbShell.Driver.Common.Structure.NameWithSchema _loadedTableName;
        /// <summary>
        /// Name picked in the Save dialog for a table that does not exist yet; it wins over
        /// TableName in CreateNewTableInfo and after saving, and RefreshStructure clears it.
        /// </summary>
        private DbShell.Driver.Common.Structure.NameWithSchema _newTableName;
        /// <summary>
        /// The table as it stands in the structure, or null for a new table; it is the "before"
        /// side of every alter plan, while edits live only in the editor collections.
        /// </summary>
        private DbShell.Driver.Common.Structure.TableInfo _table;
        public ObservableCollection<ColumnInfoEditor> Columns { get; private set; }
        public ObservableCollection<ForeignKeyInfoInfoEditor> ForeignKeys { get; private set; }
        public ObservableCollection<IndexOrKeyInfoEditor> IndexesKeys { get; private set; }
        public ObservableCollection<CheckInfoEditor> Checks { get; private set; }

        private List<string> _allColumnNames;
        /// <summary>
        /// Kept as object rather than a typed editor because a grid can select
        /// CollectionView.NewItemPlaceholder, which is not an editor.
        /// </summary>
        private object _selectedColumnItem;
        private object _selectedFkItem;
        private object _selectedKeyItem;
        private object _selectedCheckItem;
        /// <summary>
        /// Tab indexes compared with SelectedTabIndex; selecting TabSql is what regenerates the SQL
        /// preview.
        /// </summary>
        public const int TabColumns = 0;
        public const int TabFk = 1;
        public const int TabKey = 2;
        public const int TabCheck = 3;
        public const int TabSql = 4;

        private int _selectedTabIndex = 0;
        /// <summary>
        /// Returned by the ...OrPlaceholder properties when no real item is selected, so a detail
        /// pane always has an object to bind to.
        /// </summary>
        private ForeignKeyPlaceholder _fkPlaceholder;
        private IndexOrKeyPlaceholder _keyPlaceholder;

        public ICommand AddColumnCommand { get; private set; }
        public ICommand RemoveColumnCommand { get; private set; }
        public ICommand AddForeignKeyCommand { get; private set; }
        public ICommand RemoveForeignKeyCommand { get; private set; }
        public ICommand SaveCommand { get; private set; }
        public ICommand AddIndexCommand { get; private set; }
        public ICommand AddUniqueCommand { get; private set; }
        public ICommand RemoveIndexOrKeyCommand { get; private set; }
        public ICommand AddCheckCommand { get; private set; }
        public ICommand RemoveCheckCommand { get; private set; }
        public ICommand RefreshTableCommand { get; private set; }
        public ICSharpCode.AvalonEdit.Document.TextDocument SqlPreviewDocument { get; private set; }


        /// <summary>
        /// Suggestion lists for length and precision fields, refilled in place by FillLengths from
        /// columns that already exist in the structure.
        /// </summary>
        List<string> _stringLengths = new List<string>();
        List<string> _decimalLengths = new List<string>();

        bool _isModified = false;


        /// <summary>
        /// Each Remove command is enabled only while its own tab is active and an item of that kind
        /// is selected; Refresh needs a loaded table.
        /// </summary>
        public TableEditorViewModel()
        {
            AddColumnCommand = new RelayCommand((p) => AddColumn());
            RemoveColumnCommand = new RelayCommand((p) => RemoveColumn(),
                                                   (p) => RemoveColumnEnabled());

            AddForeignKeyCommand = new RelayCommand((p) => AddForeignKey());
            RemoveForeignKeyCommand = new RelayCommand((p) => RemoveForeignKey(),
                                                       (p) => RemoveForeignKeyEnabled());
            SaveCommand = new RelayCommand((p) => Save(),
                                           (p) => SaveEnabled());

            AddIndexCommand = new RelayCommand((p) => AddIndex());
            AddUniqueCommand = new RelayCommand((p) => AddUnique());
            RemoveIndexOrKeyCommand = new RelayCommand((p) => RemoveIndexOrKey(),
                                                       (p) => RemoveIndexOrKeyEnabled());

            AddCheckCommand = new RelayCommand((p) => AddCheck());
            RemoveCheckCommand = new RelayCommand((p) => RemoveCheck(),
                                                       (p) => RemoveCheckEnabled());

            RefreshTableCommand = new RelayCommand((p) => RefreshTable(),
                                                   (p) => _table != null);



            // Collections and their change handlers are set up before any fill, so every editor
            // added later, including during FillFromTable, gets its TableEditor reference.
            _fkPlaceholder = new ForeignKeyPlaceholder(this);
            _keyPlaceholder = new IndexOrKeyPlaceholder(this);
            Columns = new ObservableCollection<ColumnInfoEditor>();
            Columns.CollectionChanged += Columns_CollectionChanged;

            ForeignKeys = new ObservableCollection<ForeignKeyInfoInfoEditor>();
            ForeignKeys.CollectionChanged += ForeignKeys_CollectionChanged;
            IndexesKeys = new ObservableCollection<IndexOrKeyInfoEditor>();
            IndexesKeys.CollectionChanged += IndexesKeys_CollectionChanged;
            Checks = new ObservableCollection<CheckInfoEditor>();
            Checks.CollectionChanged += Checks_CollectionChanged;

            SqlPreviewDocument = new ICSharpCode.AvalonEdit.Document.TextDocument();

            FillLengths();
        }

        /// <summary>
        /// A null table opens the editor for a new table: the collections stay empty and the
        /// document starts unmodified.
        /// </summary>
        public TableEditorViewModel(TableInfo table)
            : this()
        {
            if (table != null)
            {
                _table = table.CloneTable(null);
            }
            FillFromTable();

        }

        /// <summary>
        /// After XML loading, the table is found again by its stored name; if it no longer exists,
        /// _table stays null and the document acts as a new-table editor.
        /// </summary>
        public override void AfterDeserializeFromXml()
        {
            base.AfterDeserializeFromXml();
            var table = RelatedStructure.FindTable(_loadedTableName);
            _table = table != null ? table.CloneTable(null) : null;
            FillFromTable();
        }

        /// <summary>
        /// Only documents bound to an existing table are written to XML; a new, unsaved table is
        /// not persisted.
        /// </summary>
        public override bool ShouldSerializeToXml
        {
            get
            {
                return _table != null;
            }
        }

        /// <summary>
        /// Asks before discarding only when there are edits, then reloads from RelatedStructure by
        /// the current name without asking the database for a new analysis.
        /// </summary>
        private void RefreshTable()
        {
            if (_isModified && !Dialog.Confirm("Table is modified, discard changes?"))
                return;
            RefreshStructure(_table.FullName);
            Unmodify();
        }

        /// <summary>
        /// Raising HeaderText makes the tab show or drop the leading asterisk.
        /// </summary>
        public void Modify()
        {
            _isModified = true;
            NotifyChanged("HeaderText");
        }
        public void Unmodify()
        {
            _isModified = false;
            NotifyChanged("HeaderText");
        }

        /// <summary>
        /// Example: string columns with lengths 50, 255, 50 and -1 give "max", "50", "255"; lengths
        /// that are zero, negative or over 8000 are skipped. Numeric precisions 18, 10, 18 give
        /// "10", "18", with no "max" entry.
        /// </summary>
        private void FillLengths()
        {

            var stringLengths = new List<int>();
            foreach (var tbl in RelatedStructure.Tables)
            {
                foreach (var col in tbl.Columns)
                {
                    if (col.Length > 0 && col.Length <= 8000 && !stringLengths.Contains(col.Length) &&
                        col.CommonType is DbTypeString)
                        stringLengths.Add(col.Length);
                }
            }
            stringLengths.Sort();
            _stringLengths.Clear();
            _stringLengths.Add("max");
            _stringLengths.AddRange(stringLengths.Select(x => x.ToString()));

            var decimalLengths = new List<int>();
            foreach (var tbl in RelatedStructure.Tables)
            {
                foreach (var col in tbl.Columns)
                {
                    if (col.Precision > 0 && !decimalLengths.Contains(col.Precision) && col.CommonType is DbTypeNumeric)
                        decimalLengths.Add(col.Precision);
                }
            }
            decimalLengths.Sort();
            _decimalLengths.Clear();
            _decimalLengths.AddRange(decimalLengths.Select(x => x.ToString()));
        }

        /// <summary>
        /// Set to false when the table can no longer be found after a refresh.
        /// </summary>
        private bool _editorVisible = true;
        public bool EditorVisible
        {
            get { return _editorVisible; }
            set
            {
                _editorVisible = value;
                NotifyChanged("EditorVisible");
            }
        }

        /// <summary>
        /// Unlike the constructor, this keeps the structure's own table object; _table may become
        /// null when the name is not found.
        /// </summary>
        private void RefreshStructure(NameWithSchema name)
        {
            var tableNew = RelatedStructure.FindTable(name);
            if (tableNew == null)
            {
                EditorVisible = false;
            }


            _table = tableNew;
            // After a save the table exists under its real name, so the pending new name is no
            // longer needed.
            _newTableName = null;
            // Lengths are gathered again because the refreshed structure may contain new columns.
            FillLengths();
            FillFromTable();
            NotifyChanged("HeaderText");
            NotifyChanged("Image");



        }

        /// <summary>
        /// Only scrolls the grid and selects its new-row placeholder; the foreign key editor is
        /// created when the user commits that row.
        /// </summary>
        private void AddForeignKey()
        {
            Messenger.Default.Send(new GoToAddedRowMessage { ItemsSource = ForeignKeys });
            SelectedTabIndex = TabFk;
            SelectedFkItem = CollectionView.NewItemPlaceholder;
        }
        private void AddCheck()
        {
            Messenger.Default.Send(new GoToAddedRowMessage { ItemsSource = Checks });
            SelectedTabIndex = TabCheck;
            SelectedCheckItem = CollectionView.NewItemPlaceholder;
        }
        /// <summary>
        /// Unlike columns, foreign keys and checks, an index or unique editor is created at once
        /// with the given type, which fires the collection handler and marks the document modified.
        /// </summary>
        private void AddIndexOrKey(DatabaseObjectType type)
        {
            Messenger.Default.Send(new GoToAddedRowMessage { ItemsSource = IndexesKeys });
            SelectedTabIndex = TabKey;
            var fk = new IndexOrKeyInfoEditor() { ObjectType = type };
            IndexesKeys.Add(fk);
            SelectedKeyItem = fk;
        }
        private void AddIndex()
        {
            AddIndexOrKey(DatabaseObjectType.INDEX);
        }
        private void AddUnique()
        {
            AddIndexOrKey(DatabaseObjectType.UNIQUE);
        }
        /// <summary>
        /// Always true, so the Save command is never disabled.
        /// </summary>
        private bool SaveEnabled()
        {
            return true;
        }


        /// <summary>
        /// For a new table the user names it first, and cancelling ends Save with no change;
        /// WantName is called on every constraint editor before the plan is built. The primary key
        /// is also an entry of IndexesKeys, so it receives WantName twice.
        /// </summary>
        public async void Save()
        {

            if (_table == null)
            {
                var newName = Dialog.NameWithSchemaWindow("Please choose name of new table", _newTableName);
                if (newName == null)
                    return;
                _newTableName = newName;
                if (PrimaryKey != null)
                    PrimaryKey.WantName();
                foreach (var tc in IndexesKeys)
                    tc.WantName();
                foreach (var fk in ForeignKeys)
                    fk.WantName();
                foreach (var check in Checks)
                    check.WantName();

            }

            // One plan is run twice, first to produce the script shown for confirmation and then
            // against the connection, so what runs comes from the same plan that was shown.
            var plan = CreatePlan();

            var connection = GetDatabaseConnection();

            var sql = connection.GenerateScript(dmp =>
                {
                    plan.CreateRunner().Run(dmp, new DbDiffOptions());
                });

            if (!Dialog.ConfirmSql(sql, connection))
            {
                return;
            }

            try
            {
                // Set only after confirmation, and the finally block clears it even when running
                // the script throws.
                SetWaitMessage("Saving changes");

                await connection.InvokeScript(delegate (ISqlDumper dmp)
                {
                    plan.CreateRunner().Run(dmp, new DbDiffOptions());
                }, true);

                // The flag is cleared once the script has run, before the reanalysis is awaited.
                Unmodify();

                // The new analysis makes the structure contain the saved table, so the lookup in
                // RefreshStructure can find it.
                await connection.RequestAnalysis(false);

                // A new table is found by the name chosen in the dialog; an existing table keeps
                // its current full name.
                RefreshStructure(_newTableName ?? _table.FullName);

            }
            finally
            {
                ClearWaitMessage();
            }


        }

        /// <summary>
        /// Removal goes through the collection, so its handler marks the document modified.
        /// </summary>
        private void RemoveColumn()
        {
            if (SelectedColumn != null)
            {
                Columns.Remove(SelectedColumn);
            }
        }
        private void RemoveCheck()
        {
            if (SelectedCheck != null)
            {
                Checks.Remove(SelectedCheck);
            }
        }
        /// <summary>
        /// Also checks the active tab, so a selection left on a hidden tab does not enable removal.
        /// </summary>
        private bool RemoveColumnEnabled()
        {
            return SelectedTabIndex == TabColumns && SelectedColumn != null;
        }

        private void RemoveIndexOrKey()
        {
            if (SelectedKey != null)
            {
                IndexesKeys.Remove(SelectedKey);
            }
        }

        private void RemoveForeignKey()
        {
            if (SelectedFk != null)
            {
                ForeignKeys.Remove(SelectedFk);
            }
        }
        private bool RemoveForeignKeyEnabled()
        {
            return SelectedTabIndex == TabFk && SelectedFk != null;
        }
        private bool RemoveCheckEnabled()
        {
            return SelectedTabIndex == TabCheck && SelectedCheck != null;
        }

        private bool RemoveIndexOrKeyEnabled()
        {
            return SelectedTabIndex == TabKey && SelectedKey != null;
        }

        /// <summary>
        /// Each switch to the SQL tab rebuilds the preview from the current editor state; other
        /// tabs do no extra work.
        /// </summary>
        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                _selectedTabIndex = value;
                if (value == TabSql)
                    RefreshSqlPreview();
                NotifyChanged("SelectedTabIndex");
            }
        }


        /// <summary>
        /// Always uses the SQL Server dumper capabilities, whatever the connection. The plan
        /// compares _table with a table built from the editors inside RelatedStructure, then
        /// AddLogicalDependencies and Transform run, in that order, with the same options.
        /// </summary>
        AlterPlan CreatePlan()
        {
            var caps = SqlServerDatabaseFactory.Instance.DumperCaps;
            DbDiffOptions opts = new DbDiffOptions();
            var plan = DbDiffTool.PlanAlterTable(_table, CreateNewTableInfo(), opts, RelatedStructure);
            plan.AddLogicalDependencies(caps, opts);
            plan.Transform(caps, opts);
            return plan;
        }

        /// <summary>
        /// The getter supplies the name that is serialised; the setter only records a name for
        /// AfterDeserializeFromXml and does not change the loaded table. A new table with no chosen
        /// name is reported as "newtable" in the default schema.
        /// </summary>
        [XmlElem]
        public NameWithSchema TableName
        {
            get
            {
                if (_table == null)
                {
                    if (_newTableName != null)
                        return _newTableName;
                    return new NameWithSchema(RelatedStructure.DefaultSchema, "newtable");
                }
                return _table.FullName;
            }
            set
            {
                _loadedTableName = value;
            }
        }

        /// <summary>
        /// Builds the "after" table in a fresh DatabaseInfo rather than in RelatedStructure;
        /// GroupId is copied from the loaded table when there is one. Each editor generates its own
        /// object for this table. The primary key, indexes and uniques all go through
        /// AddConstraint.
        /// </summary>
        TableInfo CreateNewTableInfo()
        {
            TableInfo table = new TableInfo(new DatabaseInfo());
            if (_table != null)
                table.GroupId = _table.GroupId;
            table.FullName = _newTableName ?? TableName;

            foreach (var upCol in Columns)
            {
                var col = upCol.GenerateColumnFor(table);
                table.Columns.Add(col);
            }
            foreach (var key in IndexesKeys)
            {
                table.AddConstraint(key.GenerateConstraintFor(table), true);
            }
            foreach (var fk in ForeignKeys)
            {
                var genFk = fk.GenerateFkFor(table);
                table.ForeignKeys.Add(genFk);
            }
            foreach (var check in Checks)
            {
                var genCheck = check.GenerateCheckFor(table);
                table.Checks.Add(genCheck);
            }

            return table;
        }

        /// <summary>
        /// Uses DatabaseConnection.GenerateCurrentScript, while Save uses GenerateScript on
        /// GetDatabaseConnection(); the preview is produced the same way from a fresh plan each
        /// time.
        /// </summary>
        private void RefreshSqlPreview()
        {
            var plan = CreatePlan();

            var newSql = DatabaseConnection.GenerateCurrentScript(dmp => plan.CreateRunner().Run(dmp, new DbDiffOptions()));
            SqlPreviewDocument.Text = newSql;

        }

        private void AddColumn()
        {
            Messenger.Default.Send(new GoToAddedRowMessage { ItemsSource = Columns });
            SelectedTabIndex = TabColumns;
            SelectedColumnItem = CollectionView.NewItemPlaceholder;
        }

        /// <summary>
        /// Only Add events set the back reference, but every change, including the reset from
        /// Clear, marks the document modified. ColumnNames is raised so column pickers in other
        /// tabs refresh.
        /// </summary>
        void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (ColumnInfoEditor item in e.NewItems)
                {
                    item.TableEditor = this;
                }
            }
            Modify();
            NotifyChanged("ColumnNames");
        }
        void ForeignKeys_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (ForeignKeyInfoInfoEditor item in e.NewItems)
                {
                    item.TableEditor = this;
                }
            }
            Modify();
        }
        /// <summary>
        /// A primary key may have been added or removed, so each column re-evaluates IsPrimaryKey.
        /// </summary>
        void IndexesKeys_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (IndexOrKeyInfoEditor item in e.NewItems)
                {
                    item.TableEditor = this;
                }
            }
            NotifyChangedPk();
            Modify();
        }

        /// <summary>
        /// Checks changes also re-raise IsPrimaryKey on every column, as index and key changes do.
        /// </summary>
        void Checks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (CheckInfoEditor item in e.NewItems)
                {
                    item.TableEditor = this;
                }
            }
            NotifyChangedPk();
            Modify();
        }

        public void NotifyChangedPk()
        {
            foreach (var col in Columns)
            {
                col.NotifyChanged("IsPrimaryKey");
            }
        }

        /// <summary>
        /// The first entry of type PK. The setter removes the old one and adds the new one as two
        /// separate collection changes; a null value only removes.
        /// </summary>
        public IndexOrKeyInfoEditor PrimaryKey
        {
            get
            {
                return IndexesKeys.FirstOrDefault(x => x.ObjectType == DatabaseObjectType.PK);
            }
            set
            {
                var existing = PrimaryKey;
                if (existing != null)
                    IndexesKeys.Remove(existing);
                if (value != null)
                    IndexesKeys.Add(value);
            }
        }

        /// <summary>
        /// Clears all four collections, then adds the primary key first, followed by indexes and
        /// uniques, so the key heads the list. Every Add marks the document modified, so the
        /// closing Unmodify makes a fresh load count as unchanged; a null table ends up empty and
        /// unmodified.
        /// </summary>
        private void FillFromTable()
        {
            Columns.Clear();
            IndexesKeys.Clear();
            ForeignKeys.Clear();
            Checks.Clear();
            if (_table == null)
            {
                Unmodify();
                return;
            }

            foreach (var col in _table.Columns)
            {
                Columns.Add(new ColumnInfoEditor(col, this));
            }

            if (_table.PrimaryKey != null)
                IndexesKeys.Add(new IndexOrKeyInfoEditor(this, _table.PrimaryKey));
            foreach (var ind in _table.Indexes)
            {
                IndexesKeys.Add(new IndexOrKeyInfoEditor(this, ind));
            }
            foreach (var uq in _table.Uniques)
            {
                IndexesKeys.Add(new IndexOrKeyInfoEditor(this, uq));
            }

            foreach (var fk in _table.ForeignKeys)
            {
                ForeignKeys.Add(new ForeignKeyInfoInfoEditor(this, fk));
            }
            foreach (var check in _table.Checks)
            {
                Checks.Add(new CheckInfoEditor(this, check));
            }

            Unmodify();
        }

        /// <summary>
        /// Example: a new table with edits shows "*New table"; an existing table shows its full
        /// name, prefixed by "*" when modified.
        /// </summary>
        public override string HeaderText
        {
            get
            {
                string text;
                if (_table == null)
                    text = "New table";
                else
                    text = _table.FullName.ToString();
                if (_isModified)
                    text = "*" + text;
                return text;
            }
        }

        public override string Image
        {
            get
            {
                return "/Images/table_edit_small.png";
            }
        }

        /// <summary>
        /// Returns null while the placeholder is selected; the setter goes through
        /// SelectedColumnItem so the notifications are raised.
        /// </summary>
        public ColumnInfoEditor SelectedColumn
        {
            get { return _selectedColumnItem as ColumnInfoEditor; }
            set { SelectedColumnItem = value; } // SelectedColumn doesn't support placeholder
        }

        public object SelectedColumnItem
        {
            get { return _selectedColumnItem; }
            set
            {
                _selectedColumnItem = value;
                NotifyChanged("SelectedColumnItem");
                NotifyChanged("SelectedColumn");
            }
        }

        /// <summary>
        /// Falls back to _fkPlaceholder whenever SelectedFk is null, including while the new-row
        /// placeholder is selected.
        /// </summary>
        public object SelectedFkOrPlaceholder
        {
            get { return SelectedFk == null ? (object)_fkPlaceholder : SelectedFk; }
        }
        /// <summary>
        /// The setter writes the field directly and raises no notification, unlike SelectedFkItem.
        /// </summary>
        public ForeignKeyInfoInfoEditor SelectedFk
        {
            get { return _selectedFkItem as ForeignKeyInfoInfoEditor; }
            set { _selectedFkItem = value; }
        }
        /// <summary>
        /// Raises all three views of the same selection so bindings on the item, the typed editor
        /// and the placeholder fallback all update.
        /// </summary>
        public object SelectedFkItem
        {
            get { return _selectedFkItem; }
            set
            {
                _selectedFkItem = value;
                NotifyChanged("SelectedFkItem");
                NotifyChanged("SelectedFk");
                NotifyChanged("SelectedFkOrPlaceholder");
            }
        }


        public object SelectedKeyOrPlaceholder
        {
            get { return SelectedKey == null ? (object)_keyPlaceholder : SelectedKey; }
        }
        public IndexOrKeyInfoEditor SelectedKey
        {
            get { return _selectedKeyItem as IndexOrKeyInfoEditor; }
            set { _selectedKeyItem = value; }
        }
        /// <summary>
        /// Same pattern as SelectedFkItem, for the indexes and keys grid.
        /// </summary>
        public object SelectedKeyItem
        {
            get { return _selectedKeyItem; }
            set
            {
                _selectedKeyItem = value;
                NotifyChanged("SelectedKeyItem");
                NotifyChanged("SelectedKey");
                NotifyChanged("SelectedKeyOrPlaceholder");
            }
        }

        /// <summary>
        /// Same pattern for checks; it also raises SelectedCheckOrPlaceholder.
        /// </summary>
        public object SelectedCheckItem
        {
            get { return _selectedCheckItem; }
            set
            {
                _selectedCheckItem = value;
                NotifyChanged("SelectedCheckItem");
                NotifyChanged("SelectedCheck");
                NotifyChanged("SelectedCheckOrPlaceholder");
            }
        }

        public CheckInfoEditor SelectedCheck
        {
            get { return _selectedCheckItem as CheckInfoEditor; }
            set { _selectedCheckItem = value; }
        }


        /// <summary>
        /// Returns the same list instance each time; FillLengths changes its contents in place.
        /// </summary>
        public List<string> StringLengths
        {
            get { return _stringLengths; }
        }
        public List<string> DecimalLengths
        {
            get { return _decimalLengths; }
        }
        /// <summary>
        /// Built again on every read from the dialect's specific type enum, with each name turned
        /// into lower case.
        /// </summary>
        public List<string> DataTypes
        {
            get
            {
                var lst = new List<string>();
                foreach (var typ in Enum.GetValues(DatabaseConnection.CurrentFactory.CreateDialect().SpecificTypeEnum))
                {
                    lst.Add(typ.ToString().ToLowerInvariant());
                }
                return lst;
            }
        }

        /// <summary>
        /// Full names of all tables in RelatedStructure, built again on every read.
        /// </summary>
        public List<string> TableNameTexts
        {
            get
            {
                return RelatedStructure.Tables.Select(t => t.FullName.ToString()).ToList();
            }
        }

        public List<string> ColumnNames
        {
            get
            {
                return Columns.Select(x => x.Name).ToList();
            }
        }

        /// <summary>
        /// Static, so a caller can use it without an instance; each call returns a new list in the
        /// order PK, UNIQUE, INDEX.
        /// </summary>
        public static List<object> GetObjectTypes()
        {
            return new List<object>{
                 DatabaseObjectType.PK,
                 DatabaseObjectType.UNIQUE,
                 DatabaseObjectType.INDEX,
             };
        }
        public List<object> ObjectTypes
        {
            get
            {
                return GetObjectTypes();
            }
        }
        /// <summary>
        /// Each call returns a new list; NONCLUSTERED comes first.
        /// </summary>
        public static List<object> GetIndexTypes()
        {
            return new List<object>{
                DbIndexType.NONCLUSTERED,
                DbIndexType.CLUSTERED,
                DbIndexType.NONCLUSTERED_COLUMNSTORE,
                DbIndexType.CLUSTERED_COLUMNSTORE,
                DbIndexType.HASH,
            };
        }

        public List<object> IndexTypes
        {
            get
            {
                return GetIndexTypes();
            }
        }

        public override void Close()
        {
            base.Close();

        }

        /// <summary>
        /// A null result means closing needs no warning; otherwise the message includes the header,
        /// asterisk and all.
        /// </summary>
        public override string GetCloseConnectionWarning()
        {
            if (_isModified)
                return string.Format("{0} modifications will be discarded", HeaderText);
            return null;
        }

        /// <summary>
        /// Always true, so the document is offered for reuse.
        /// </summary>
        public override bool? RequestReuse()
        {
            return true;
        }

        /// <summary>
        /// The document stays on the connection it was opened with.
        /// </summary>
        public override ContentModels.DocumentConnectionMode ConnectionMode
        {
            get
            {
                return ContentModels.DocumentConnectionMode.FixedConnection;
            }
        }

        /// <summary>
        /// Read from GetDatabaseConnection(), while most other members use RelatedStructure.
        /// </summary>
        public DatabaseInfo Structure
        {
            get
            {
                return GetDatabaseConnection().Structure;
            }
        }

        /// <summary>
        /// Built on first read and kept afterwards. A HashSet drops duplicates, such as an "Id"
        /// column found in many tables, using the default comparer, so names differing only in
        /// case, such as "Id" and "ID", are both kept. The result is sorted.
        /// </summary>
        public List<string> AllColumnNames
        {
            get
            {
                if (_allColumnNames == null)
                {
                    var list = new HashSet<string>();
                    foreach (var tbl in Structure.Tables)
                    {
                        foreach (var col in tbl.Columns)
                        {
                            list.Add(col.Name);
                        }
                    }
                    _allColumnNames = list.ToList();
                    _allColumnNames.Sort();
                }
                return _allColumnNames;
            }
        }

    }
}
