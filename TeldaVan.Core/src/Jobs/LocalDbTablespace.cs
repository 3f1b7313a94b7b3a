/*
 * Selects tables from the project's .locdb files as a transfer source, or names a .locdb file as a
 * transfer target. Selections are plain strings: database names in SelectedDatabases and
 * "db.table" names in SelectedTables. Table lists and structures are loaded asynchronously per
 * database and cached. _loadingTables holds each load still running, so concurrent requests share
 * it. The chooser rows read and write selections through the IsChecked and Check methods, and
 * DbShell sources and targets are built from the parsed names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.Structure;
using System.IO;
using DbShell.Core;
using TeldaVan.Core.LocalDb;
using DbShell.Common;
using System.Threading.Tasks;

namespace TeldaVan.Core.Jobs
{
    public class LocalDbTablespace : DataTransferTablespaceModel
    {
        bool _createNew;
        string _newDatabaseName;
        string _selectedDatabase;
        List<string> _selectedDatabases = new List<string>();
        List<string> _selectedTables = new List<string>();
        /// <summary>
        /// Cached table names per database, filled only by WantTables and not cleared in this
        /// class. A database's tables are read at most once unless its load fails.
        /// </summary>
        Dictionary<string, List<string>> _tablesByDatabase = new Dictionary<string, List<string>>();
        /// <summary>
        /// Structures keyed "db.table", the same form as SelectedTables entries, read by
        /// GetSourceStructure.
        /// </summary>
        Dictionary<string, TableInfo> _loadedStructures = new Dictionary<string, TableInfo>();
        /// <summary>
        /// Loads in progress. An entry exists only while its task is awaited and is removed when
        /// the task ends, whether it succeeds or fails.
        /// </summary>
        Dictionary<string, Task<List<TableInfo>>> _loadingTables = new Dictionary<string, Task<List<TableInfo>>>();

        /// <summary>
        /// Exactly one of IsTarget and IsSource is true, fixed at construction.
        /// </summary>
        public LocalDbTablespace(DataTransferStep dataTransfer, bool isTarget)
            : base(dataTransfer)
        {
            IsTarget = isTarget;
            IsSource = !isTarget;
        }

        public bool IsTarget { get; private set; }
        public bool IsSource { get; private set; }

        [XmlElem]
        public bool CreateNew
        {
            get { return _createNew; }
            // Notifies UseExisting too, since it is the negation of this flag.
            set 
            { 
                _createNew = value;
                NotifyChanged("CreateNew");
                NotifyChanged("UseExisting");
            }
        }

        public bool UseExisting
        {
            get { return !CreateNew; }
            set { CreateNew = !value; }
        }

        [XmlElem]
        public string NewDatabaseName
        {
            get { return _newDatabaseName; }
            set 
            { 
                _newDatabaseName = value;
                NotifyChanged("NewDatabaseName");
            }
        }

        [XmlElem]
        public string SelectedDatabase
        {
            get { return _selectedDatabase; }
            set 
            { 
                _selectedDatabase = value;
                NotifyChanged("SelectedDatabase");
            }
        }

        List<TablespaceItem> GetTablesItems()
        {
            List<TablespaceItem> list = new List<TablespaceItem>();
            // Items are rebuilt from the strings on each call. Name keeps the full "db.table" and
            // SimpleName the table part from NameWithSchema.Parse.
            foreach (string name in _selectedTables)
            {
                var nameWithSchema = NameWithSchema.Parse(name);
                list.Add(new TablespaceItem(DataTransfer)
                {
                    Name = name,
                    Image = "/Images/localdb_small.png",
                    SimpleName = nameWithSchema.Name,
                });
            }
            return list;
        }

        public override List<TablespaceItem> ExportedItems
        {
            get
            {
                return GetTablesItems();
            }
        }

        public List<LocalDbDatabaseChooserItem> Databases
        {
            get
            {
                // One row per LocalDbProjectItem in the project, created anew on every read.
                return DatabaseProject.Instance.GetItems<LocalDbProjectItem>().Select(x =>
                    {
                        return new LocalDbDatabaseChooserItem(this, x.Name);
                    }).ToList();
            }
        }

        List<LocalDbTableChooserItem> _tables;

        public List<LocalDbTableChooserItem> Tables
        {
            get 
            { 
                // WantTables is started without waiting. It swaps in a new _tables list at once
                // and fills it in place: synchronously up to the first database that needs
                // loading, and later for the rest. Those later databases then raise a "Tables"
                // change so the list is read again.
                WantTables();
                return _tables;

            }
        }

        /// <summary>
        /// For each selected database, cached names are used. Otherwise a running load for it is
        /// reused or a new one is started, awaited and cached. For example, database "sales" with
        /// table "orders" stores "sales.orders" in _loadedStructures. Notifications are raised only
        /// if something was loaded. A failed load rethrows after its pending entry is removed, and
        /// databases after it are not listed.
        /// </summary>
        async Task WantTables()
        {
            bool changed = false;

            var result = new List<LocalDbTableChooserItem>();
            _tables = result;
            foreach(string db in _selectedDatabases)
            {
                List<string> tables;
                if (_tablesByDatabase.ContainsKey(db))
                {
                    tables = _tablesByDatabase[db];
                }
                else
                {
                    Task<List<TableInfo>> load;
                    if (!_loadingTables.TryGetValue(db, out load))
                    {
                        load = LoadDatabaseTables(db);
                        _loadingTables[db] = load;
                    }
                    List<TableInfo> loadedtables;
                    try { loadedtables = await load; }
                    finally { _loadingTables.Remove(db); }
                    tables = loadedtables.Select(x => x.Name).ToList();
                    _tablesByDatabase[db] = tables;
                    changed = true;
                    foreach (var t in loadedtables)
                        _loadedStructures[db + "." + t.Name] = t;
                }
                foreach (string t in tables)
                {
                    result.Add(new LocalDbTableChooserItem(this, db, t));
                }
            }

            if (changed)
            {
                NotifyChanged("Tables");
                NotifyChangedTablespace(false);
            }
        }

        public static string GetDbPath(string db)
        {
            if (String.IsNullOrEmpty(db))
                return null;
            // E.g. "sales" gives ProjectFolder joined with "sales.locdb"; null or empty gives
            // null.
            return Path.Combine(DatabaseProject.Instance.ProjectFolder, db + ".locdb");
        }

        /// <summary>
        /// Opens the file at GetDbPath, waits for RequestAnalysis(false) and returns the table list
        /// from its structure.
        /// </summary>
        async Task<List<TableInfo>> LoadDatabaseTables(string db)
        {
            var locdb = new SqliteLocalDatabase(GetDbPath(db));
            await locdb.RequestAnalysis(false);
            return locdb.Structure.Tables;
        }

        [XmlCollection(typeof(string))]
        public List<string> SelectedDatabases
        {
            get { return _selectedDatabases; }
        }

        [XmlCollection(typeof(string))]
        public List<string> SelectedTables
        {
            get { return _selectedTables; }
        }

        public bool IsCheckedDatabase(string name)
        {
            return _selectedDatabases.Contains(name);
        }

        /// <summary>
        /// Runs as async void, so callers such as the row setter return before it finishes.
        /// Checking adds the name once, waits for table lists, then selects every table of that
        /// database without duplicates. Unchecking removes the name and every selected table whose
        /// schema part equals it. Both paths raise "Tables" and a tablespace change at the end.
        /// </summary>
        public async void CheckDatabase(string name, bool value)
        {
            if (value && !_selectedDatabases.Contains(name))
                _selectedDatabases.Add(name);
            if (!value)
                _selectedDatabases.Remove(name);

            if (value)
            {
                await WantTables();
                // The lookup relies on WantTables having cached this database, which it does
                // because the name was added to _selectedDatabases above.
                foreach (string t in _tablesByDatabase[name])
                {
                    if (!_selectedTables.Contains(name + "." + t))
                        _selectedTables.Add(name + "." + t);
                }
            }
            else
            {
                _selectedTables.RemoveIf(x => NameWithSchema.Parse(x).Schema == name);
            }

            NotifyChanged("Tables");
            NotifyChangedTablespace(false);
        }

        public bool IsCheckedTable(string dbName, string tableName)
        {
            return _selectedTables.Contains(dbName + "." + tableName);
        }

        /// <summary>
        /// Adds or removes one "db.table" entry. Unlike CheckDatabase, it raises no "Tables"
        /// change, since the row list is unchanged.
        /// </summary>
        public void CheckTable(string dbName, string tableName, bool value)
        {
            string nm = dbName + "." + tableName;
            if (value && !_selectedTables.Contains(nm))
                _selectedTables.Add(nm);
            if (!value && _selectedTables.Contains(nm))
                _selectedTables.Remove(nm);
            NotifyChangedTablespace(false);
        }

        /// <summary>
        /// map.InputName is expected in "db.table" form, e.g. "sales.orders" reads table "orders"
        /// from sales.locdb in the project folder.
        /// </summary>
        public override DbShell.Common.ITabularDataSource CreateDbShellSource(DataTransferMapping map, JobErrorList errors, string fileNameOverride = null)
        {
            var parts = NameWithSchema.Parse(map.InputName);
            Table tbl = new Table();
            tbl.Connection = SqliteLocalDatabase.GetProviderString(GetDbPath(parts.Schema));
            tbl.Name = parts.Name;
            return tbl;
        }

        public override DbShell.Common.ITabularDataTarget CreateDbShelTarget(DataTransferMapping map, JobErrorList errors, CopyTable copy)
        {
            // Only null falls back to "newdb"; an empty name passes through and GetDbPath turns it
            // into a null path.
            string db = CreateNew ? NewDatabaseName : SelectedDatabase;
            if (db == null)
                db = "newdb";

            CreateTable tbl = new CreateTable();
            // The target table is dropped and created anew on each run.
            tbl.DropIfExists = true;
            tbl.Name = map.OutputName;
            tbl.Connection = SqliteLocalDatabase.GetProviderString(GetDbPath(db));
            return tbl;
        }

        /// <summary>
        /// The two overloads give either the mapping or the input name, with the other left null.
        /// </summary>
        public override DataTransferSource CreateSource(DataTransferMapping mapping)
        {
            return new LocalDbSource(mapping, null, this);
        }

        public override DataTransferSource CreateSource(string inputName)
        {
            return new LocalDbSource(null, inputName, this);
        }

        public override DataTransferTarget CreateTarget(DataTransferMapping mapping)
        {
            return new LocalDbTarget(mapping);
        }

        public override string TypeName
        {
            get { return "LocalDb"; }
        }

        public override string ToString()
        {
            return "Local DB";
        }

        public override string InfoText
        {
            get { return "Data stored in local (not MSSQL) databases (.locdb files in database project)"; }
        }

        /// <summary>
        /// Finds a structure only after WantTables has loaded the table's database; LocalDbSource
        /// treats a miss as a table that does not exist.
        /// </summary>
        public TableInfo GetSourceStructure(string inputName)
        {
            return _loadedStructures.Get(inputName, null);
        }
    }
}
