/*
 * Manages a database project: a project file plus a folder of item files, each loaded into Items
 * under its lowercase file name and typed by its extension. Setting FileName opens a named system
 * mutex built from the path, and whether this process created it decides if autosave recovery may
 * run. Database lookups first search saved DatabaseProjectItems merged with package items, then
 * fall back to cached on-the-fly items that are never added to Items. Artificial references and
 * table row representations are stored as lists in the project file and mirrored in lazily built
 * dictionaries; each mutator updates the list, updates the dictionary only if it has been built,
 * and then resaves the project file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeldaVan.Core.Settings;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Relations;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Project
{
    public class DatabaseProject : ViewModelBase, IDisposable
    {

        /// <summary>
        /// Named mutex for the current FileName; replaced on every FileName assignment and released
        /// in Dispose.
        /// </summary>
        private System.Threading.Mutex _mutex;

        /// <summary>
        /// A public field so it can be passed straight as the createdNew out argument of the Mutex
        /// constructor; true when this process created the named mutex. Assigning a null FileName
        /// leaves its previous value.
        /// </summary>
        public bool IsOpenedAsFirst;

        string _fileName;
        public string FileName
        {
            get
            {
                return _fileName;
            }
            // Releases the mutex for the old path before storing the new one, so a process never
            // holds more than one project mutex; the mutex for the new path is created only after
            // _fileName is set, because SystemMutexName reads it.
            set
            {
                if (_mutex != null)
                {
                    _mutex.Dispose();
                    _mutex = null;
                }

                _fileName = value;

                if (_fileName != null)
                {
                    _mutex = new System.Threading.Mutex(false, SystemMutexName, out IsOpenedAsFirst);
                }
            }
        }

        /// <summary>
        /// Null while FileName is null, because Path.GetFileNameWithoutExtension returns null for
        /// null input.
        /// </summary>
        public string ShortName
        {
            get { return Path.GetFileNameWithoutExtension(_fileName); }
        }

        [XmlSubElem]
        public Project_GeneralSettings GeneralSettings
        {
            get;set;
        }

        [XmlSubElem]
        public DataFormatSettings DataFormatSettings
        {
            get;set;
        }

        [XmlCollection(typeof(ArtificialReference), "ArtificialReference")]
        public List<ArtificialReference> ArtificialReferences
        {
            get;
            set;
        }
        
        [XmlCollection(typeof(string), "TableRowRepresentation")]
        public List<string> TableRowRepresentations
        {
            get;
            set;
        }

        /// <summary>
        /// Project items keyed by lowercase name; AddProjectItem and LoadProjectItem overwrite any
        /// entry with the same key.
        /// </summary>
        public Dictionary<string, ProjectItemBase> Items = new Dictionary<string, ProjectItemBase>();
        RecentDatabaseManager _recentDbManager = new RecentDatabaseManager();
        /// <summary>
        /// Set once in the constructor, which passes this project in.
        /// </summary>
        public KeyValueCache KeyValueCache
        {
            get;
            private set;
        }

        public string GlobalWorkspaceLayoutFile
        {
            get
            {
                return Path.Combine(ProjectFolder, "_global.laydata");
            }
        }

        public string GlobalWorkspaceDocumentstFile
        {
            get
            {
                return Path.Combine(ProjectFolder, "_global.docdata");
            }
        }

        string RecentDatabasesFile
        {
            get
            {
                return Path.Combine(ProjectFolder, "recentdbs.xml");
            }
        }

        /// <summary>
        /// Items created by GetDatabaseProjectItem for databases without a saved item, keyed by
        /// server key, optional linked server and database joined with "||"; repeated calls return
        /// the same instance.
        /// </summary>
        Dictionary<string, DatabaseProjectItem> _onTheFlyConnections = new Dictionary<string, DatabaseProjectItem>();

        /// <summary>
        /// Creates empty collections and default settings so that a project which is never loaded,
        /// or whose file omits these elements, still has non-null values.
        /// </summary>
        public DatabaseProject()
        {
            this.KeyValueCache = new KeyValueCache(this);
            this.ArtificialReferences = new List<ArtificialReference>();
            this.TableRowRepresentations = new List<string>();
            this.GeneralSettings = new Project_GeneralSettings();
            this.GeneralSettings.Reset();
            this.DataFormatSettings = new DataFormatSettings();
        }

        Dictionary<ColumnAppObject, ArtificialReference> _artificialReferencesByFkColumn;
        /// <summary>
        /// Built on first read from ArtificialReferences and not rebuilt afterwards;
        /// Set/RemoveArtificialReference keep it in step. References with no FkColumn are skipped,
        /// and if two share an FkColumn the later one in the list wins.
        /// </summary>
        public Dictionary<ColumnAppObject, ArtificialReference> ArtificialReferencesByFkColumn
        {
            get
            {
                if (_artificialReferencesByFkColumn == null)
                {
                    _artificialReferencesByFkColumn = new Dictionary<ColumnAppObject, ArtificialReference>();
                    foreach (ArtificialReference artificial in ArtificialReferences)
                    {
                        if (artificial.FkColumn != null)
                        {
                            _artificialReferencesByFkColumn[artificial.FkColumn] = artificial;
                        }

                    }
                }
                return _artificialReferencesByFkColumn;
            }
        }


        /// <summary>
        /// Removes every stored representation for which func returns true. Column entries pass
        /// their owning table together with the column; table-only entries pass the table and a
        /// null column.
        /// </summary>
        void RemoveAllRepresentations(Func<TableAppObject, ColumnAppObject, bool> func)
        {
            TableRowRepresentations.RemoveAll(item =>
            {
                AppObject objKey = AppObject.DeserializeFromObjectKey(item);
                TableColumnAppObject tableColumnAppObject = objKey as TableColumnAppObject;
                TableAppObject table = objKey as TableAppObject;
                return func(tableColumnAppObject != null ? tableColumnAppObject.TableDataAppObject as TableAppObject : table, tableColumnAppObject);
            });

        }
        /// <summary>
        /// Entries whose key no longer deserializes are skipped, so stale keys in the project file
        /// are ignored here rather than passed to func.
        /// </summary>
        void ForEachRepresentation(Action<TableAppObject, ColumnAppObject> func)
        {
            TableRowRepresentations.ForEach(item =>
            {
                AppObject appObject = AppObject.DeserializeFromObjectKey(item);
                if (appObject == null)
                {
                    return;
                }
                    
                TableColumnAppObject tableColumnAppObject = appObject as TableColumnAppObject;
                TableAppObject tableAppObject = appObject as TableAppObject;
                func(tableColumnAppObject != null ? tableColumnAppObject.TableDataAppObject as TableAppObject : tableAppObject, tableColumnAppObject);
            });

        }

        Dictionary<string, string > _representationsOverride;
        /// <summary>
        /// Maps a table's covering key to its representative column's key. A null value means the
        /// table was explicitly given no representative column; a missing key means
        /// GetRepresentativeColumn falls back to the first string column.
        /// </summary>
        public Dictionary<string, string> RepresentationsOverride
        {
            get
            {
                if (_representationsOverride == null)
                {
                    _representationsOverride = new Dictionary<string, string>();

                    ForEachRepresentation((table, col) =>
                    {
                        // A bare table entry in TableRowRepresentations becomes a null value here,
                        // which is how "no representation" is encoded.
                        _representationsOverride[table.GetCoveringObjectKey()] = col!= null ? col.GetCoveringObjectKey() : null;
                    });
                }

                return _representationsOverride;
            }
        }

        public string ProjectFolderName
        {
            get
            {
                return Path.GetFileNameWithoutExtension(FileName) + "_files";
            }
        }

        /// <summary>
        /// With a package the package's items folder is used; otherwise it is a sibling folder of
        /// the project file, e.g. "D:\work\shop.dbp" gives "D:\work\shop_files". Without a package
        /// this needs FileName to be set.
        /// </summary>
        public string ProjectFolder
        {
            get
            {
                if (Package != null)
                    return Package.ItemsFolder;

                return Path.Combine(Path.GetDirectoryName(FileName), ProjectFolderName);
            }
        }

        public PackageConfig Package;

        bool _autoSaveTested = false;
        /// <summary>
        /// The directory is checked and created only on the first read, so if it is deleted later,
        /// callers get a path that does not exist.
        /// </summary>
        public string AutoSaveFolder
        {
            get
            {
                string res = Path.Combine(ProjectFolder, ".autosave");
                if (!_autoSaveTested)
                {
                    if (!Directory.Exists(res))
                        Directory.CreateDirectory(res);
                    _autoSaveTested = true;   
                }
                
                return res;
            }
        }

        static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The server item is added first because its generated Name is needed as ServerItemName of
        /// the database item. When the connection names a database, that database item is also
        /// added, made the active connection and returned; otherwise the server item is returned
        /// and a message asks for its databases to be unpacked.
        /// </summary>
        public ProjectItemBase AddServerConnection(StoredConnection connection)
        {
            var serverItem = new ServerProjectItem(this) { Connection = XmlTool.CloneUsingXml(connection) };
            AddProjectItem(serverItem);

            if (!string.IsNullOrEmpty(connection.Database))
            {
                var db = new DatabaseProjectItem(this) { DatabaseName = connection.Database, ServerItemName = serverItem.Name };
                AddProjectItem(db);
                MainWindow.MainWindowModel.Instance.SendMessage(new Messages.ConnectionListChanged());
                DatabaseConnection.Switch(db);
                return db;
            }
            else
            {
                MainWindow.MainWindowModel.Instance.SendMessage(new Messages.ConnectionListChanged());
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new Messages.UnpackServerConnection(serverItem));
                return serverItem;
            }
        }

        /// <summary>
        /// Only on-the-fly items are added; a database item that is already part of the project is
        /// ignored, so it is never registered twice.
        /// </summary>
        public void AddDatabaseConnection(DatabaseProjectItem database)
        {
            if (!database.IsOnTheFly)
                return;

            AddProjectItem(database);
            MainWindow.MainWindowModel.Instance.SendMessage(new Messages.ConnectionListChanged());
            database.SaveStructure();
        }

        public void RemoveProjectItems<T>(Func<T, bool> removeTest) where T : ProjectItemBase
        {
            // Iterates over a copy because RemoveProjectItem changes Items during the loop.
            foreach (ProjectItemBase item in Items.Values.ToList())
            {
                T t = item as T;
                if (t != null && removeTest(t))
                    RemoveProjectItem(t);
            }
        }

        /// <summary>
        /// Removes the dictionary entry before deleting the item's files.
        /// </summary>
        public void RemoveProjectItem(ProjectItemBase item)
        {
            Items.Remove(item.NameLower);
            item.DeleteFiles();
        }

        /// <summary>
        /// The generated name replaces the item's own name unless GetNameComponents yields null, in
        /// which case the existing name is kept. Items is updated before the item is saved.
        /// </summary>
        public void AddProjectItem(ProjectItemBase item)
        {
            string newName = GenerateItemName(item);
            if (newName != null)
                item.Name = newName;
            Items[item.NameLower] = item;
            SaveProjectItem(item);
        }

        void OnInitialize()
        {
            
        }

        /// <summary>
        /// FileName is set first so the mutex is opened and ProjectFolder can be derived; the
        /// folder is created before the project file is written.
        /// </summary>
        public static DatabaseProject Create(string filename)
        {
            DatabaseProject res = new DatabaseProject();
            res.FileName = filename;
 
            if (!Directory.Exists(res.ProjectFolder))
                Directory.CreateDirectory(res.ProjectFolder);

            res.SaveProjectFile();
            res.OnInitialize();


            return res;
        }

        /// <summary>
        /// Uses the layout selected in KeyValueCache if it names an existing item, then the item
        /// named "default.wspace", then whatever FirstWithType returns for the remaining
        /// workspaces.
        /// </summary>
        public WorkspaceProjectItem DefaultWorkspaceItem
        {
            get
            {
                string projectItem = KeyValueCache.SelectedLayout;
                if (projectItem != null && Items.ContainsKey(projectItem))
                {
                    return (WorkspaceProjectItem)Items[projectItem];
                }
                else
                {
                    ProjectItemBase defaUi = Items.Values.FirstOrDefault(i => i is WorkspaceProjectItem && i.NameLower == "default.wspace");
                    if (defaUi != null)
                        return (WorkspaceProjectItem)defaUi;

                    return Items.Values.FirstWithType<WorkspaceProjectItem>();
                }
            }

        }

        /// <summary>
        /// Same construction path as Create, but reads the existing project file and item folder
        /// instead of creating them.
        /// </summary>
        public static DatabaseProject Load(string filename)
        {
            DatabaseProject res = new DatabaseProject();
            res.FileName = filename;
 
            res.LoadExisting();
            res.OnInitialize();
            return res;
        }

        public void LoadProjectFile()
        {
            // With no FileName nothing is read, and the constructor defaults stay in place.
            if (FileName != null)
            {
                XmlTool.LoadProperties(this, FileName);
            }
        }

        /// <summary>
        /// The project file is read before the items, so settings are in place before any item
        /// loads. Each item file is loaded on its own, and a failure is logged and skipped so one
        /// bad file does not stop the rest.
        /// </summary>
        public void LoadExisting()
        {

            LoadProjectFile();

            foreach (string file in Directory.GetFiles(ProjectFolder))
            {
                try
                {


                    LoadProjectItem(file);
                }
                catch (Exception ex)
                {
                    _log.Error("DBSH-00180 Error loading item " + file, ex);
                }
            }

            try
            {
                // The recent list is replaced only when its file exists; otherwise the empty
                // manager from construction stays.
                if (File.Exists(RecentDatabasesFile))
                {
                    _recentDbManager = new RecentDatabaseManager();
                    XmlTool.LoadProperties(_recentDbManager, RecentDatabasesFile);
                }
            }
            catch (Exception ex)
            {
                _log.Error("DBSH-00000 Error loading recent database list", ex);
            }
        }

        void SaveRecentDatabaseList()
        {
            XmlTool.SaveProperties(_recentDbManager, RecentDatabasesFile);
        }

        /// <summary>
        /// Saves the list to disk straight away and raises a change notification so bindings
        /// re-read DisplayRecentServers.
        /// </summary>
        public void AddRecentDatabase(DatabaseProjectItem db)
        {
            _recentDbManager.AddRecentDatabase(db);
            SaveRecentDatabaseList();
            NotifyChanged("DisplayRecentServers");
        }

        public List<RecentServerItem> DisplayRecentServers
        {
            get
            {
                return _recentDbManager.DisplayRecentServers;
            }
        }

        /// <summary>
        /// Picks the item type from the file extension, ignoring case. The checks are independent,
        /// so with overlapping suffixes the last match would win. Files with unknown extensions,
        /// and ".rds" or ".wms" files when their licensed feature is missing, are skipped without
        /// error.
        /// </summary>
        void LoadProjectItem(string file)
        {
            ProjectItemBase newItem = null;


            if (file.ToLower().EndsWith(".conn"))
            {
                newItem = new ServerProjectItem(this);
            }

            if (file.ToLower().EndsWith(".dbcfg"))
            {
                newItem = new DatabaseProjectItem(this);
            }

            if (file.ToLower().EndsWith(".clay"))
            {
                newItem = new ColumnLayoutProjectItem(this);
            }

            if (file.ToLower().EndsWith(".mdet"))
            {
                newItem = new MasterDetailProjectItem(this);
            }

            // Files like "x.dawi.sql" are not taken as SQL scripts; they match no other suffix
            // either, so they are not loaded.
            if (file.ToLower().EndsWith(".sql") && !file.ToLower().EndsWith(".dawi.sql"))
            {
                newItem = new SqlScriptProjectItem(this);
            }

            if (file.ToLower().EndsWith(".dia"))
            {
                newItem = new DiagramProjectItem(this);
            }

            if (file.ToLower().EndsWith(".rds") && Licensing.HasFeature("related_data_sync"))
            {
                newItem = new RelatedDataSync.RelatedDataSyncProjectItem(this);
            }

            if (file.ToLower().EndsWith(".dbsh"))
            {
                newItem = new DbshProjectItem(this);
            }

            if (file.ToLower().EndsWith(".query"))
            {
                newItem = new QueryDesign.QueryDesignProjectItem(this);
            }

            if (file.ToLower().EndsWith(".job"))
            {
                newItem = new Jobs.JobProjectItem(this);
            }

            if (file.ToLower().EndsWith(".map"))
            {
                newItem = new Maps.MapProjectItem(this);
            }

            if (file.ToLower().EndsWith(".dawi"))
            {
                newItem = new Widgets.UserWidgets.UserWidgetProjectItem(this);
            }

            if (file.ToLower().EndsWith(".cdl"))
            {
                newItem = new CdlTableProjectItem(this);
            }
            if (file.ToLower().EndsWith(".wspace"))
            {
                newItem = new WorkspaceProjectItem(this);
            }

            if (file.ToLower().EndsWith(".fav"))
            {
                newItem = new FavoriteProjectItem(this);
            }

            if (file.ToLower().EndsWith(".dbcmp"))
            {
                newItem = new ModelSync.ModelSyncProjectItem(this);
            }

            if (file.ToLower().EndsWith(".locdb"))
            {
                newItem = new LocalDb.LocalDbProjectItem(this);
            }

            if (file.ToLower().EndsWith(".profiler"))
            {
                newItem = new SqlProfiler.SqlProfilerProjectItem(this);
            }

            if (file.ToLower().EndsWith(".changeset"))
            {
                newItem = new ChangeSet.ChangeSetProjectItem(this);
            }

            if (file.ToLower().EndsWith(".wms") && Licensing.HasFeature("wms_layers"))
            {
                newItem = new Maps.WmsLayerProjectItem(this);
            }


            if (newItem != null)
            {
                // The name comes from the file name before Load runs, and its lowercase form
                // becomes the key in Items.
                newItem.Name = Path.GetFileName(file);
                newItem.Load();
                Items[newItem.NameLower] = newItem;
            }


        }

        /// <summary>
        /// Includes package items; a project item with the same lowercase name replaces the package
        /// one.
        /// </summary>
        public List<DatabaseProjectItem> Connections
        {
            get
            {
                return this.GetItems<DatabaseProjectItem>();
            }
        }

        public List<WorkspaceProjectItem> Workspaces
        {
            get
            {
                return this.GetItems<WorkspaceProjectItem>();
            }
        }

        /// <summary>
        /// The connection name is lowercased to match Items keys, and the item found is cast to
        /// ServerProjectItem. Returns null when either argument is null or no such item exists.
        /// </summary>
        public DatabaseProjectItem FindConnection(string connection, string database)
        {
            if (connection == null || database == null)
                return null;

            if (!Items.ContainsKey(connection.ToLower()))
                return null;

            ServerProjectItem serverItem = (ServerProjectItem)Items[connection.ToLower()];
            return GetDatabaseProjectItem(serverItem, database);
        }


        /// <summary>
        /// Unlike FindConnection, the connection key is used exactly as given. Returns null when
        /// the database is null or empty, and uses the linked-server lookup only when linkedServer
        /// is not null.
        /// </summary>
        public DatabaseProjectItem GetConnectionItem(string connection, string linkedServer, string database)
        {
            if (connection != null && Items.ContainsKey(connection))
            {
                ServerProjectItem serverItem = (ServerProjectItem)Items[connection];
                if (!string.IsNullOrEmpty(database))
                {
                    if (linkedServer != null)
                        return GetDatabaseProjectItem(serverItem, linkedServer, database);
                    else
                        return GetDatabaseProjectItem(serverItem, database);
                }
            }


            return null;
        }

        public bool Initialized { get; set; }

        public static DatabaseProject Instance
        {
            get
            {
                return MainWindow.MainWindowModel.Instance.DbProject;
            }
        }

        // najde tabulku referovanou z daného cizího klíče


        // pokud existuje umělá relace, tak používáme reprezentaci tabulky umělé relace, pokud ne, tak
        // používáme libovolnou referovanou tabulku via fk, která má pk=fk
        public TableInfo FindTableReferencedBy(ColumnInfo tableColumn)
        {

            // An artificial reference on the column takes precedence. If one exists but its PK
            // column is missing or not on a table, the result is null and the real foreign keys
            // are not checked.
            if (tableColumn == null)
                return null;

            TableColumnAppObject tableColApp = new TableColumnAppObject(tableColumn) ;
            var artificialRef = tableColApp.GetArtificialReference();

            if (artificialRef != null)
            {
                if (artificialRef.PkColumn != null)
                {
                    var table = artificialRef.PkColumn.TableDataAppObject as TableAppObject;

                    if (table != null)
                        return table.Table;
                }

                return null;
            }

            // Otherwise the first foreign key is used that has one column and points to a table
            // whose single-column primary key has the same name as the referenced column;
            // composite keys are never used.
            foreach (ForeignKeyInfo fk in tableColumn.GetForeignKeys())
            {
                if (fk.Columns.Count == 1 && fk.RefTable.PrimaryKey != null && fk.RefTable.PrimaryKey.Columns.Count == 1 && fk.RefTable.PrimaryKey.Columns[0].Name == fk.RefColumns[0].RefColumn.Name)
                {
                    return fk.RefTable;
                }
            }

            return null;
        }

        // předpokládám, že na vstupu je nativní ojekt tabulky
        public ColumnInfo GetNativeRepresentativeColumn(TableInfo table)
        {

            {
                // Returns the first string column in declared order, or null if the table has
                // none.
                foreach (ColumnInfo col in table.Columns)
                {
                    if (col.IsStringColumn())
                        return col;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns columns that can represent one row in such table (it uses custom representations defined in project file).
        /// </summary>
        public ColumnInfo GetRepresentativeColumn(TableInfo table)
        {
            // An override with a null value, or a key that no longer deserializes, gives null and
            // does not fall back to the first string column; the fallback is used only when the
            // table has no override at all.
            TableAppObject tableApp = new TableAppObject(table);
            string tableKey = tableApp.GetCoveringObjectKey();
            if (RepresentationsOverride.ContainsKey(tableKey))
            {
                if (RepresentationsOverride[tableKey] == null)
                    return null;

                TableColumnAppObject col = (TableColumnAppObject)AppObject.DeserializeOrReuse(RepresentationsOverride[tableKey]);
                if (col == null)
                    return null;

               return  col.TableColumn;

            }
            else
            {
                // vracím prvni znakový sloupec
                return GetNativeRepresentativeColumn(table);
            }
        }

        /// <summary>
        /// Writes into the caller's dictionary by lowercase name, so own items replace entries
        /// already there with the same key.
        /// </summary>
        public void GetOwnItems<T>(Dictionary<string, T> dct) where T : ProjectItemBase
        {
            foreach (T item in Items.Values.OfType<T>())
            {
                dct[item.NameLower] = item;
            }
        }

        /// <summary>
        /// Package items are collected first and own items second, so for the same lowercase name
        /// the project's own item wins.
        /// </summary>
        public List<T> GetItems<T>() where T : ProjectItemBase
        {
            var dct = new Dictionary<string, T>();

            PackageManager.Instance.GetItems(dct);
            this.GetOwnItems(dct);

            return dct.Values.ToList();
        }

        /// <summary>
        /// Joins the name components with '_' (null becomes "null"), lowercases the text, turns
        /// anything other than an ASCII letter or digit into '_', and adds "." and the extension.
        /// For components "My Server" and null with extension "conn" this gives
        /// "my_server_null.conn"; if that key is taken, "my_server_null1.conn", then 2 and so on.
        /// </summary>
        private string GenerateItemName(ProjectItemBase projectItem)
        {
            object[] keyComponents = projectItem.GetNameComponents();
            if (keyComponents == null)
            {
                return null;
            }

            System.Text.StringBuilder _key = new System.Text.StringBuilder();
            // Despite its name, this is false only before the first component and stops a
            // separator being written in front of it.
            bool first = false;

            foreach (object obj in keyComponents)
            {
                if (first)
                    _key.Append('_');

                if (obj == null)
                    _key.Append("null");
                else
                    _key.Append(obj.ToString());

                first = true;
            }

            // vytvoříme ID objetku, co jenom obsahuje písmena a číslice podtržítka
            for (var i = 0; i < _key.Length; i++)
            {
                // Lowercasing first means a non-ASCII letter is still outside the ranges below and
                // is replaced by '_'.
                _key[i] = char.ToLowerInvariant(_key[i]);
                char ch = _key[i];
                if (!(ch >= '0' && ch <= '9' || ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z'))
                    _key[i] = '_';
            }

            string ext = projectItem.Extension;

            if (!Items.ContainsKey(_key.ToString() + "." + ext))
                return _key.ToString() + "." + ext;

            int num = 1;
            while (Items.ContainsKey(_key.ToString() + num + "." + ext))
                num++;

            return _key.ToString() + num + "." + ext;
        }

        public void SaveProjectItem(ProjectItemBase item)
        {
            item.Save();
        }

        /// <summary>
        /// FileName is set first so that ProjectFolder and the mutex refer to the new location. Any
        /// existing folder at that target, other than the project's current folder, is deleted with
        /// all its contents before the items are written there again.
        /// </summary>
        public void SaveAs(string fileName)
        {
            // The old folder must be read before FileName changes, because ProjectFolder is
            // derived from FileName.
            string oldFolder = FileName != null ? ProjectFolder : null;
            FileName = fileName;

            if (Directory.Exists(ProjectFolder) && (oldFolder == null || !string.Equals(Path.GetFullPath(oldFolder), Path.GetFullPath(ProjectFolder), StringComparison.OrdinalIgnoreCase)))
                Directory.Delete(ProjectFolder, true);


            // After the target is cleared, the project file is written, the folder is recreated,
            // every item is written into it, and then the recent list and key-value cache are
            // saved there.
            SaveProjectFile();
            Directory.CreateDirectory(ProjectFolder);



            foreach (ProjectItemBase item in Items.Values)
            {
                item.Save();
            }

            SaveRecentDatabaseList();
            KeyValueCache.SaveFile();
        }

        /// <summary>
        /// Removes every reference for this FK column from the list and the cached index, then
        /// resaves and refreshes the main window.
        /// </summary>
        public void RemoveArtificialReference(ColumnAppObject fkcol)
        {
            ArtificialReferences.RemoveAll(i => i.FkColumn == fkcol);
            if (_artificialReferencesByFkColumn != null)
            {
                _artificialReferencesByFkColumn.Remove(fkcol);
            }
            SaveProjectFile();
            MainWindow.MainWindowModel.Instance.RefreshFactorClassSet();
        }

        /// <summary>
        /// Removes any existing reference for the same FK column first, so this method keeps at
        /// most one reference per FK column.
        /// </summary>
        public void SetArtificialReference(ColumnAppObject fkcol, ColumnAppObject pkcol)
        {
            ArtificialReferences.RemoveAll(i => i.FkColumn == fkcol);
            ArtificialReference newRef = new ArtificialReference() { FkColumn = fkcol, PkColumn = pkcol };
            ArtificialReferences.Add(newRef);
            if (_artificialReferencesByFkColumn != null)
            {
                _artificialReferencesByFkColumn[fkcol] = newRef;
            }

            SaveProjectFile();
            MainWindow.MainWindowModel.Instance.RefreshFactorClassSet();
        }



        /// <summary>
        /// All entries for the table are dropped, both bare table keys and column keys, before one
        /// entry is added. A column gives its column key; a null column stores the bare table key,
        /// which means explicitly no representation.
        /// </summary>
        public void SetRepresentation(TableAppObject table, TableColumnAppObject column)
        {
            RemoveAllRepresentations((t1, col) => table == t1);


            if (column != null)
            {
                TableRowRepresentations.Add(column.GetCoveringObjectKey());
            }
            else
            {
                TableRowRepresentations.Add(table.GetCoveringObjectKey());
            }

            if (_representationsOverride != null)
            {
                _representationsOverride[table.GetCoveringObjectKey()] = column!= null ? column.GetCoveringObjectKey() : null;
            }

            SaveProjectFile();
        }

        /// <summary>
        /// Unlike SetRepresentation with a null column, this removes the override completely, so
        /// the table falls back to its first string column.
        /// </summary>
        public void RemoveRepesentation(TableAppObject table)
        {
            RemoveAllRepresentations((t1,col) => table == t1);
            if (_representationsOverride != null)
            {
                _representationsOverride.Remove(table.GetCoveringObjectKey());
            }
            SaveProjectFile();
        }

        public void SaveProjectFile()
        {
            XmlTool.SaveProperties(this, FileName);
        }

        /// <summary>
        /// Compares only the immediate parent directory as text, ignoring case; files in
        /// subfolders, or paths written differently (relative or with a trailing separator), are
        /// not counted as inside.
        /// </summary>
        public bool PathIsInProjectFolder(string fileName)
        {
            return Path.GetDirectoryName(fileName).ToLower() == ProjectFolder.ToLower();
        }

        // pokud je připojen projektový soubor, tak se pokouší
        // najít konfiguraci souboru v projektu
        public ProjectItemBase FindProjectItemByFile(string fileName)
        {
            // Lookup is by lowercase file name, matching how LoadProjectItem keys items.
            if (!PathIsInProjectFolder(fileName))
                return null;

            string fileNameLow = Path.GetFileName(fileName).ToLower();

            if (Items.ContainsKey(fileNameLow))
                return Items[fileNameLow];

            return null;
        }

        // najde umělý cizí klíč dle fk sloupce nebo null
        public ArtificialReference FindArtificialReference(ColumnAppObject columnAppObject)
        {
            ArtificialReference rel;
            // Goes through ArtificialReferencesByFkColumn, so the first call builds that index.
            if (ArtificialReferencesByFkColumn.TryGetValue(columnAppObject, out rel))
            {
                return rel;
            }

            return null;
        }

        /// <summary>
        /// Returns true when table row representation is explicitly specified
        /// </summary>
        public bool IsRepresentationOverriden(TableAppObject table)
        {
            // Also true when the override explicitly sets no column.
            return RepresentationsOverride.ContainsKey(table.GetCoveringObjectKey());
        }

        public DatabaseProjectItem GetDatabaseProjectItem(ServerProjectItem server, string db)
        {
            // Searches saved items (package items included) that have no linked server before
            // falling back to the on-the-fly cache.
            foreach (DatabaseProjectItem d in this.GetItems<DatabaseProjectItem>())
            {
                if (d.DatabaseName == db && d.ServerItemName == server.Name && d.LinkedServerName == null)
                {
                    return d;
                }
            }

            // For example, server key "srv1" and database "Sales" give "srv1||Sales".
            string key = server.ServerKey + "||" + db;
            if (!_onTheFlyConnections.ContainsKey(key))
            {
                var result = new DatabaseProjectItem(this);
                result.ServerItemName = server.Name;
                result.DatabaseName = db;

                _onTheFlyConnections[key] = result;
            }

            return _onTheFlyConnections[key];
        }

        /// <summary>
        /// Same lookup with the linked server matched too; with server key "srv1", linked server
        /// "lnk" and database "Sales", the cache key is "srv1||lnk||Sales".
        /// </summary>
        public DatabaseProjectItem GetDatabaseProjectItem(ServerProjectItem server, string linkedServer, string db)
        {
            foreach (DatabaseProjectItem d in this.GetItems<DatabaseProjectItem>())
            {
                if (d.DatabaseName == db && d.ServerItemName == server.Name && d.LinkedServerName == linkedServer)
                    return d;
            }

            string key = server.ServerKey + "||" + linkedServer + "||" + db;
            if (!_onTheFlyConnections.ContainsKey(key))
            {
                var result = new DatabaseProjectItem(this);
                result.ServerItemName = server.Name;
                result.DatabaseName = db;
                result.LinkedServerName = linkedServer;

                _onTheFlyConnections[key] = result;
            }

            return _onTheFlyConnections[key];
        }

        public string GenerateAutoSaveFileName(string name)
        {
            return IOTool.GenerateFileName(AutoSaveFolder, name);
        }

        /// <summary>
        /// Called from ausosave restore window. It moves autosave files to project folder to
        /// recover what was unsaved. It is processed only for first opened project instance.
        /// </summary>
        /// <returns>Returns count of files that are restored</returns>
        public int ProcessRecovered()
        {
            // Recovery runs only in the process that created the project mutex, so two open
            // instances do not both move the same autosave files.
            if (!IsOpenedAsFirst)
                return 0;

            int count = 0;

            // Each file is moved into the project folder under a "Restored-" name and loaded at
            // once. An exception from the move or the load stops the loop and propagates, and
            // files already moved stay moved.
            foreach (string autosaveFile in Directory.GetFiles(AutoSaveFolder))
            {
                string newName = IOTool.GenerateFileName(ProjectFolder, "Restored-" + Path.GetFileName(autosaveFile));
                File.Move(autosaveFile, newName);
                LoadProjectItem(newName);
                count++;
            }

            return count;
        }

        /// <summary>
        /// A lazy iterator: the scripts are read again each time it is enumerated, and scripts with
        /// no portable view are skipped.
        /// </summary>
        public IEnumerable<PortableViewAppObject> PortableViewCandidates
        {
            get
            {
                foreach (SqlScriptProjectItem sql in GetItems<SqlScriptProjectItem>())
                {
                    var candidate = sql.AsPortableView;
                    if (candidate != null)
                        yield return candidate;
                }
            }
        }

        /// <summary>
        /// Updates project - adds projectItems which are existing in folder and removes non existing project items
        /// </summary>
        public void UpdateProject()
        {
            // Removals are collected first and applied after the loop, because Items cannot change
            // while it is enumerated. Items without a FullPath are never removed here.
            List<string> removed = new List<string>();
            foreach (var item in Items)
            {
                if (item.Value.FullPath != null && !File.Exists(item.Value.FullPath))
                {
                    removed.Add(item.Key);
                }
            }

            foreach (string rm in removed)
            {
                Items.Remove(rm);
            }

            // Loads only files whose lowercase name is not yet a key. Files with unknown
            // extensions never get an entry, so they are checked again on every call.
            foreach (string file in Directory.GetFiles(ProjectFolder))
            {
                string key = Path.GetFileName(file).ToLower();
                if (!Items.ContainsKey(key))
                {
                    try
                    {
                        LoadProjectItem(file);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("DBSH-00181 Error loading item " + file, ex);
                    }
                }

            }
        }
        
        /// <summary>
        /// Mutex name is the fixed prefix plus the full path, lowercased, with every character that
        /// is not a letter or digit turned into '_'. For example, "C:\p\a.dbp" gives
        /// "teldavan_dbproject_c__p_a_dbp". char.IsLetterOrDigit also keeps non-ASCII letters.
        /// </summary>
        string SystemMutexName
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("teldavan_dbproject_");

                string fileName = FileName;
                for (int i = 0; i < fileName.Length; i++)
                {
                    char c = fileName[i];
                    if (char.IsLetterOrDigit(c))
                    {
                        sb.Append(char.ToLower(c));
                    }
                    else
                    {
                        sb.Append('_');
                    }
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Releases the mutex but leaves the field set, so assigning FileName afterwards disposes
        /// the same object again.
        /// </summary>
        public void Dispose()
        {
            if (_mutex != null)
            {
                _mutex.Dispose();
            }
        }

        /// <summary>
        /// Does nothing when the main window model has no current project.
        /// </summary>
        public static void UpdateCurrentProject()
        {
            if (Instance != null)
            {
                Instance.UpdateProject();
            }
        }
    }
}
