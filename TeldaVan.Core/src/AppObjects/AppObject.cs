/*
 * Defines the common base for objects shown in the tree and in popup menus. It ties each object to
 * a database connection, SQL and job generators, favorites, deletion, renaming and detail widgets.
 * Connection falls back to the current item when none is set, and GetDatabaseConnection and
 * GetServerConnection resolve from there, so most operations act on the current database unless a
 * connection is assigned. CreateMenu and GetDetails both gather generators through
 * GetSqlTemplates, which merges module generators with the predefined template names a subclass
 * reports. Identity comes from GetCoveringObjectKey: Equals, GetHashCode and the == operators
 * compare by that key, and DeserializeFromObjectKey rebuilds objects from such keys by their type
 * tag.
 */
namespace TeldaVan.Core.AppObjects
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Media;

    using System.Threading.Tasks;

    using DbShell.Core;

    using DbShell.Driver.Common.AbstractDb;
    using DbShell.Driver.Common.DbDiff;
    using DbShell.Driver.Common.Structure;
    using DbShell.Driver.Common.Utility;
    using DbShell.Core.Utility;
    using DbShell.Common;

    using TeldaVan.Core.ChangeSet;
    using TeldaVan.Core.ContentModels;
    using TeldaVan.Core.DbShellApi;
    using TeldaVan.Core.DbShellApi.Utility;
    using TeldaVan.Core.DetailsView;
    using TeldaVan.Core.DialogModels;
    using TeldaVan.Core.Interfaces;
    using TeldaVan.Core.Jobs;
    using TeldaVan.Core.LocalDb;
    using TeldaVan.Core.MainWindow;
    using TeldaVan.Core.ModelSync;
    using TeldaVan.Core.Project;
    using TeldaVan.Core.ProjectItems;
    using TeldaVan.Core.QueryDesign;
    using TeldaVan.Core.SqlProfiler;
    using TeldaVan.Core.TreeModel;
    using TeldaVan.Core.Utility;
    using TeldaVan.Core.Widgets.UserWidgets;
    using TeldaVan.Core.Widgets.WidgetMiners;
    using TeldaVan.Core.Widgets.WidgetModels;
    using TeldaVan.Core.Maps;

    /// <summary>
    /// Base object for anything, on what can be menu shown or that can produce a database dialect template
    /// </summary>
    public abstract class AppObject : IExplicitMenuContainer, IComparable
    {
        /// <summary>
        /// Explicit connection item; null means the object follows whatever item is current, as the
        /// Connection getter shows.
        /// </summary>
        private DatabaseProjectItem _connection;

        /// <summary>
        /// Returns the explicit connection if set, otherwise DatabaseConnection.CurrentItem, so
        /// while _connection stays null the result changes whenever the current item changes.
        /// </summary>
        public DatabaseProjectItem Connection
        {
            get
            {
                return _connection ?? DatabaseConnection.CurrentItem;
            }
            set
            {
                _connection = value;
            }
        }

        /// <summary>
        /// Reads the backing field rather than Connection, so an object with no explicit connection
        /// always counts as being on the current connection.
        /// </summary>
        public bool IsOnCurrentConnection
        {
            get
            {
                return _connection == null || _connection.IsCurrentConnection;
            }
        }

        /// <summary>
        /// The casts to object make this a reference comparison, so two distinct connection objects
        /// are never treated as the same even if they describe the same database.
        /// </summary>
        public bool IsOnSameConnection(DocumentViewModel document)
        {
            return (object)this.GetDatabaseConnection() == (object)document.GetDatabaseConnection();
        }

        /// <summary>
        /// Reference comparison of the resolved server connections; null on both sides counts as
        /// the same server.
        /// </summary>
        public bool IsOnSameServer(DocumentViewModel document)
        {
            return (object)this.GetServerConnection() == (object)document.GetServerConnection();
        }

        /// <summary>
        /// Finds all columns or params in object, which could be selected by user in wizards etc.
        /// </summary>
        /// <param name="lst">List of columns and params, to which they are appended</param>
        public virtual void GetColumnsOrParams(List<ColumnOrParamAppObject> lst)
        {
        }

        /// <summary>
        /// Determines that current DB connection should be choosed as source of writing database objects. Should be overriden to return false for non-Portable Database objects such as PortableViews or Packages
        /// </summary>
        public virtual bool BelongsToAnyDatabase
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Connection is null only when there is neither an explicit nor a current item; then
        /// DatabaseConnection.Current is used, otherwise the connection registered for the item is
        /// looked up.
        /// </summary>
        public DatabaseConnection GetDatabaseConnection()
        {
            if (Connection == null)
                return DatabaseConnection.Current;
            return DatabaseConnection.GetConnection(Connection);
        }

        /// <summary>
        /// Returns null when no database connection resolves; otherwise looks up the server
        /// connection for the database item's server item.
        /// </summary>
        public virtual ServerConnection GetServerConnection()
        {
            DatabaseConnection dbc = GetDatabaseConnection();
            if (dbc == null)
                return null;
            return ServerConnection.Get(dbc.Item.ServerItem);
        }

        /// <summary>
        /// Collects into a fresh list through the virtual overload; an object that does not
        /// override it yields an empty list.
        /// </summary>
        public List<ColumnOrParamAppObject> GetColumnsOrParams()
        {
            List<ColumnOrParamAppObject> ret = new List<ColumnOrParamAppObject>();
            this.GetColumnsOrParams(ret);
            return ret;
        }


        public virtual void GetIndexesOrKeys(List<IndexOrKeyAppObject> lst)
        {
        }

        /// <summary>
        /// Subclasses add predefined template names here; GetSqlTemplates turns each name into a
        /// generator keyed by this object's runtime type.
        /// </summary>
        public virtual void GetPredefinedSqlTemplates(HashSet<string> templates)
        {
        }

        public virtual string GetDefaultPredefinedSqlTemplate()
        {
            return null;
        }

        public virtual void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
        {
        }

        /// <summary>
        /// Fills sqlgens first with every module generator whose SuitableFor accepts this object,
        /// then with one PredefinedSqlGenerator per predefined template name. A shell context is
        /// created only when the caller passes none, which lets GetDetails reuse its own. Because
        /// the target is a HashSet, a generator that is already present is not added twice.
        /// </summary>
        public virtual void GetSqlTemplates(HashSet<ISqlGenerator> sqlgens, IShellContext context = null)
        {
            if (context == null)
                context = TeldaVanScripting.CreateShellContext();

            foreach (ISqlGenerator sqlgen in ModuleManager.Instance.SqlGenerators)
                if (sqlgen.SuitableFor(this, context))
                    sqlgens.Add(sqlgen);

            // Names are gathered into a set first, so a subclass that reports the same name twice
            // still yields only one generator.
            HashSet<string> Templates = new HashSet<string>();
            this.GetPredefinedSqlTemplates(Templates);
            foreach (string prsqlgen in Templates)
                sqlgens.Add(PredefinedSqlGenerator.GetGenerator(this.GetType(), prsqlgen));
        }

        /// <summary>
        /// Unlike GetSqlTemplates, this always creates its own shell context and has no predefined
        /// list; only module job generators that accept this object are added.
        /// </summary>
        public void GetJobTemplates(HashSet<JobGenerator> jobgens)
        {
            IShellContext context = TeldaVanScripting.CreateShellContext();
            foreach (JobGenerator jobgen in ModuleManager.Instance.JobGenerators)
                if (jobgen.SuitableFor(this, context))
                    jobgens.Add(jobgen);

        }

        /// <summary>
        /// Each call creates a new shell context for the generator.
        /// </summary>
        public void GenerateSqlTemplate(ISqlGenerator template, ISqlDumper dmp)
        {
            template.GenerateSql(dmp, this, TeldaVanScripting.CreateShellContext());
        }

        /// <summary>
        /// Returns null when the subclass declares no default name, so callers must handle objects
        /// without a default template.
        /// </summary>
        public ISqlGenerator GetDefaultSqlTemplate()
        {
            string def = GetDefaultPredefinedSqlTemplate();
            if (def == null) return null;
            return PredefinedSqlGenerator.GetGenerator(this.GetType(), def);
        }

        /// <summary>
        /// Renders the template into an in-memory writer through a dumper from
        /// DatabaseConnection.CreateCurrentDumper rather than from this object's Connection, and
        /// returns the text.
        /// </summary>
        public string GenerateSqlString(ISqlGenerator template)
        {
            StringWriter wr = new StringWriter();
            ISqlDumper dmp = DatabaseConnection.CreateCurrentDumper(wr, null);
            this.GenerateSqlTemplate(template, dmp);
            return wr.ToString();
        }

        /// <summary>
        /// Picks the generator whose DisplayName exactly equals templateName and opens its output
        /// in a new SQL window; an unknown name or empty output does nothing.
        /// </summary>
        public void OpenGeneratedSqlTemplate(string templateName)
        {
            var set = new HashSet<ISqlGenerator>();
            this.GetSqlTemplates(set);
            var ss = set.FirstOrDefault(t => t.DisplayName == templateName);
            if (ss != null)
            {
                var sql = this.GenerateSqlString(ss);
                if (!String.IsNullOrEmpty(sql))
                    MainWindowModel.Instance.NewSqlWindow(sql);
            }
        }


        /// <summary>
        /// Instance filter used by quick search; the base accepts every text, and subclasses narrow
        /// it.
        /// </summary>
        public virtual bool QuickSearchTest(string text, bool allowContent = true)
        {
            return true;
        }

        /// <summary>
        /// Maps each filter string to its parsed condition so repeated searches skip reparsing; a
        /// null parse result is cached as well, and entries are never removed.
        /// </summary>
        static Dictionary<string, ObjectFilterConditionBase> _filterCache = new Dictionary<string, ObjectFilterConditionBase>();


        /// <summary>
        /// Returns the names matching the filter, in their original order.
        /// </summary>
        public static List<string> QuickSearchTest(string filter, IEnumerable<string> tested)
        {           
            return tested.Where(x => AppObject.QuickSearchTest(filter, x)).ToList();
        }

        /// <summary>
        /// Wraps a bare name in FilterableObjectData so name-only lists go through the same
        /// parsed-condition path.
        /// </summary>
        public static bool QuickSearchTest(string filter, string testedName)
        {
            return AppObject.QuickSearchTest(filter, new FilterableObjectData{Name = testedName});
        }

        /// <summary>
        /// An empty or whitespace filter matches everything, and so does a filter that parses to
        /// null; otherwise the cached condition decides.
        /// </summary>
        public static bool QuickSearchTest(string filter, FilterableObjectData obj)
        {
            if (String.IsNullOrWhiteSpace(filter))
                return true;

            if (!_filterCache.ContainsKey(filter))
                _filterCache[filter] = ObjectFilterConditionBase.Parse(filter);

            if (_filterCache[filter] == null)
                return true;
            return _filterCache[filter].Match(obj);
        }

        public virtual void DefaultAction()
        {
        }



        /// <summary>
        /// With exactly one selected object the dialog path is used, so the user can edit the name
        /// and group. With several, each object is added directly using its DisplayName, default
        /// group and covering key, and favorites are reloaded once at the end.
        /// </summary>
        [PopupMenu("Add to favorites", ImageName = "/Images/favorite_addsmall.png", MultiMode = MultipleMode.NativeMulti, RequiredFeature="favorites")]
        public void AddToFavoritesMenu(object[] objs)
        {
            if (objs.Length == 1)
            {
                ((AppObject)objs[0]).AddToFavorites();
                return;
            }
            

            foreach (AppObject obj in objs)
            {
                FavoriteProjectItem favprj = new FavoriteProjectItem(DatabaseProject.Instance);
                favprj.DisplayName = obj.DisplayName;
                favprj.GroupName = obj.FavoriteDefaultGroupName;
                favprj.ObjectKey = obj.GetCoveringObjectKey();
                DatabaseProject.Instance.AddProjectItem(favprj);
            }
            MainWindowModel.Instance.ReloadFavorites();
        }



        /// <summary>
        /// Prefills the dialog for all connections and workspaces; the item is added and favorites
        /// reloaded only when the dialog returns true.
        /// </summary>
        public void AddToFavorites()
        {
            FavoriteDialogViewModel dlg = new FavoriteDialogViewModel();
            dlg.DisplayName = this.DisplayName;
            dlg.GroupName = this.FavoriteDefaultGroupName;
            dlg.ObjectKey = this.GetCoveringObjectKey();
            dlg.EditMode = false;
            dlg.AllConnections = true;
            dlg.AllWorkspaces = true;
            if (Injecting.Dialog.FavoriteDialog(dlg))
            {
                FavoriteProjectItem favprj = new FavoriteProjectItem(DatabaseProject.Instance);
                favprj.AssignFrom(dlg);
                DatabaseProject.Instance.AddProjectItem(favprj);
                MainWindowModel.Instance.ReloadFavorites();
            }
        }

        /// <summary>
        /// The menu item appears only for objects whose subclass supplies a default favorites
        /// group; the base returns null, which hides it.
        /// </summary>
        [PopupMenuVisible("Add to favorites")]
        public bool AddToFavoritesVisible()
        {
            return FavoriteDefaultGroupName != null;
        }


        public virtual string FavoriteDefaultGroupName
        {
            get
            {
                return null;
            }
        }

        #region TreeNode shape

        public virtual bool IsHighlighted
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Stable identity key for the object. Null means the object has no such identity, so
        /// Equals and GetHashCode fall back to reference semantics and favorites get a null key.
        /// </summary>
        public virtual string GetCoveringObjectKey()
        {
            return null;
        }

        #endregion

        #region Visual aspects

        public virtual string Image
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The default is ToString, and ToString returns DisplayName, so a subclass must override
        /// at least one of the two or they call each other without end.
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                return this.ToString();
            }
        }

        /// <summary>
        /// Hashes the covering key when present, so objects that are equal by key also share a hash
        /// code, matching Equals.
        /// </summary>
        public override int GetHashCode()
        {
            string key = GetCoveringObjectKey();
            if (key != null)
                return key.GetHashCode();

            return base.GetHashCode();
        }
        #endregion

        /// <summary>
        /// A non-AppObject argument, including null, compares as 0. Otherwise DisplayName decides,
        /// ignoring case: "orders" sorts before "Products" because O precedes P.
        /// </summary>
        public virtual int CompareTo(object obj)
        {
            var other = obj as AppObject;
            if (other == null) return 0;
            return String.Compare(DisplayName, other.DisplayName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the object itself, then a "Generate SQL" submenu and a "Generate DbShell" submenu
        /// with one entry per applicable generator. The parent entry is added on each loop pass
        /// with the same arguments. Each entry's action receives the selected objects, so one click
        /// generates output for a whole multi-selection.
        /// </summary>
        public virtual void CreateMenu(IMenuBuilder mb)
        {
            mb.AddObject(this, true);

            HashSet<ISqlGenerator> templates = new HashSet<ISqlGenerator>();
            GetSqlTemplates(templates);
            foreach (ISqlGenerator template in templates)
            {
                // Copying the loop variable into gen1 gives each lambda its own generator
                // reference.
                var gen1 = template;
                mb.AddItem("Generate SQL", null, null, null, "/Images/sqlsmall.png", 0, "generate", 1f);
                mb.AddItem("Generate SQL/" + template.DisplayName,
                    null,
                    objs =>
                        {
                            // All selected objects write through one dumper and one context into a
                            // single writer, so the window shows one concatenated script.
                            StringWriter wr = new StringWriter();
                            ISqlDumper dmp = DatabaseConnection.CreateCurrentDumper(wr);
                            IShellContext context = TeldaVanScripting.CreateShellContext();
                            foreach (AppObject x in objs)
                            {
                                gen1.GenerateSql(dmp, x, context);
                            }

                            MainWindowModel.Instance.NewSqlWindow(wr.ToString());
                        },
                        this, null, 0, null, 0f);
            }

            HashSet<JobGenerator> jobtemplates = new HashSet<JobGenerator>();
            GetJobTemplates(jobtemplates);

            foreach (JobGenerator template in jobtemplates)
            {
                var gen1 = template;
                mb.AddItem("Generate DbShell", null, null, null, "/Images/jobsmall.png", 0, "generate", 1f);
                mb.AddItem("Generate DbShell/" + template.DisplayName,
                    null,
                    objs =>
                        {
                            IShellContext context = TeldaVanScripting.CreateShellContext();
                            // A single job's text is opened as is. Several jobs are merged into
                            // one Batch document instead, because several concatenated XML
                            // documents do not form a single document.
                            if (objs.Length == 1)
                            {
                                StringWriter wr = new StringWriter();
                                foreach (AppObject x in objs)
                                {
                                    gen1.GenerateJob(wr, x, context);
                                }
                                MainWindowModel.Instance.NewDbShellWindow(wr.ToString());
                            }
                            else
                            {
                                // Root Batch element that receives every job's content; it
                                // declares a default namespace and one prefixed namespace.
                                var joined = new System.Xml.XmlDocument();
                                joined.LoadXml("<Batch xmlns='http://schemas.dbshell.com/core' xmlns:teldavan='http://schemas.tool.example/dbshell'/>");
                                var setVariables = new Dictionary<string, string>();
                                foreach (AppObject x in objs)
                                {
                                    StringWriter wr = new StringWriter();
                                    gen1.GenerateJob(wr, x, context);
                                    var xml = new System.Xml.XmlDocument();
                                    xml.LoadXml(wr.ToString());
                                    // A job whose root is itself a Batch is flattened, so its
                                    // child elements are copied into the joined root; any other
                                    // root element is copied whole.
                                    if (xml.DocumentElement.Name == "Batch")
                                    {
                                        foreach (var y in xml.DocumentElement.ChildNodes)
                                        {
                                            System.Xml.XmlElement elem = y as System.Xml.XmlElement;
                                            if (elem != null)
                                            {
                                                // SetVariable elements are deduplicated. One with
                                                // the same Name and Value as the last remembered
                                                // pair is skipped, while a differing value is kept
                                                // and becomes the remembered value. For example, two
                                                // jobs that both set X=1 produce one SetVariable,
                                                // but X=1 followed by X=2 produces both.
                                                if (elem.Name == "SetVariable")
                                                {
                                                    string varName = elem.GetAttribute("Name") ?? "";
                                                    string varValue = elem.GetAttribute("Value");
                                                    if (setVariables.ContainsKey(varName))
                                                    {
                                                        if (setVariables[varName] == varValue)
                                                            continue;
                                                    }
                                                    setVariables[varName] = varValue;
                                                }
                                                // ImportNode with deep=true copies the element into
                                                // the joined document, since XmlDocument does not
                                                // accept nodes that belong to another document.
                                                joined.DocumentElement.AppendChild(joined.ImportNode(elem, true));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        joined.DocumentElement.AppendChild(joined.ImportNode(xml.DocumentElement, true));
                                    }
                                }
                                var sb = new StringWriter();
                                joined.Save(sb);
                                MainWindowModel.Instance.NewDbShellWindow(sb.ToString());
                            }
                        },
                        this, null, 0, null, 0f);
            }

        }

        /// <summary>
        /// When both sides have a covering key, equality is plain string equality of the keys, so
        /// two instances for the same table compare equal. If either key is null or obj is not an
        /// AppObject, the reference equality of object applies.
        /// </summary>
        public override bool Equals(object obj)
        {
            string key = this.GetCoveringObjectKey();
            if (key != null)
            {
                var ao = obj as AppObject;
                if (ao != null)
                {
                    string key2 = ao.GetCoveringObjectKey();
                    if (key2 != null)
                        return key == key2;
                }
            }
            return base.Equals(obj);            
        }

        /// <summary>
        /// Null operands are handled first, using object casts so this operator does not call
        /// itself: two nulls are equal and a single null is not. Otherwise the result comes from
        /// Equals.
        /// </summary>
        public static bool operator ==(AppObject a, AppObject b)
        {
            if ((object)a == null || (object)b == null)
                return (object)a == null && (object)b == null;
            return a.Equals(b);
        }

        /// <summary>
        /// Mirrors == exactly: exactly one null operand counts as unequal, two nulls as equal.
        /// </summary>
        public static bool operator !=(AppObject a, AppObject b)
        {
            if ((object)a == null || (object)b == null)
                return (object)a != null || (object)b != null;
            return !a.Equals(b);
        }

        /// <summary>
        /// Delegates to DatabaseConnection.Current, not to this object's connection, to find an
        /// existing object or rebuild one from the key.
        /// </summary>
        public static AppObject DeserializeOrReuse(string objectKey)
        {
            return DatabaseConnection.Current.FindOrDeserializeAppObject(objectKey);
        }

        /// <summary>
        /// Looks up the project item by its lower-cased name and wraps it with createAppObject. It
        /// returns null when there is no project or no such item. The cast to T expects the item
        /// stored under that name to be of the requested type.
        /// </summary>
        private static AppObject DeserializeProjectItemObject<T>(Dictionary<string, string> props, Func<T, AppObject> createAppObject) where T: ProjectItemBase
        {
            string key = props["name"];
            if (key == null)
                return null;
            if (DatabaseProject.Instance == null)
                return null;
            if (!DatabaseProject.Instance.Items.ContainsKey(key.ToLowerInvariant()))
                return null;
            return createAppObject((T)DatabaseProject.Instance.Items[key.ToLowerInvariant()]);
        }

        /// <summary>
        /// Parses the key into a type tag and a property dictionary, then dispatches on the tag.
        /// Database objects are searched in the current structure and project-backed objects among
        /// the project items. A null key, an absent structure, an unknown tag or a missing object
        /// all yield null, and the structure check applies even to project-item tags.
        /// </summary>
        public static AppObject DeserializeFromObjectKey(string objectKey)
        {
            if (objectKey == null)
                return null;

            if (DatabaseConnection.CurrentStructure == null)
                return null;


            Dictionary<string, string> props = new Dictionary<string, string>();
            string type = PropertySerializer.Deserialize(objectKey, props);
            switch (type)
            {
                case "table":
                    {
                        TableInfo t = DatabaseConnection.CurrentStructure.FindTableLike(props["schema"], props["name"]);
                        if (t == null)
                            return null;
                        return new TableAppObject(t);
                    }
                case "view":
                    {
                        ViewInfo v = DatabaseConnection.CurrentStructure.FindViewLike(props["schema"], props["name"]);
                        if (v == null)
                            return null;
                        return new ViewAppObject(v);
                    }
                case "storedProcedure":
                    {
                        // Procedures and functions share FindProgrammableLike; the result is then
                        // cast to the type that the tag implies.
                        ProgrammableInfo p = DatabaseConnection.CurrentStructure.FindProgrammableLike(props["schema"], props["name"], true, true);
                        if (p == null)
                            return null;
                        return new StoredProcedureAppObject((StoredProcedureInfo)p);
                    }
                case "function":
                    {
                        ProgrammableInfo p = DatabaseConnection.CurrentStructure.FindProgrammableLike(props["schema"], props["name"], true, true);
                        if (p == null)
                            return null;
                        return new FunctionAppObject((FunctionInfo)p);
                    }
                case "tableColumn":
                    {
                        TableInfo t = DatabaseConnection.CurrentStructure.FindTableLike(props["tableSchema"], props["tableName"]);
                        if (t == null)
                            return null;
                        ColumnInfo c = t.FindColumn(props["columnName"]);
                        if (c == null)
                            return null;
                        return new TableColumnAppObject(c);
                    }
                case "viewColumn":
                    {
                        ViewInfo t = DatabaseConnection.CurrentStructure.FindViewLike(props["viewSchema"], props["viewName"]);
                        if (t == null)
                            return null;
                        // The view column is matched by exact name and then passed on by its index
                        // in the view's query columns.
                        QueryResultColumnInfo c = t.QueryInfo.Columns.FirstOrDefault(x => x.Name == props["columnName"]);
                        if (c == null)
                            return null;
                        return new ViewColumnAppObject(new ViewAppObject(t), t.QueryInfo.Columns.IndexOf(c));
                    }
                case "portableViewColumn":
                    {
                        string pvw = props["portableViewName"].ToLowerInvariant();
                        // Like the other project item cases, this lookup uses the lower-cased
                        // name.
                        if (!DatabaseProject.Instance.Items.ContainsKey(pvw))
                            return null;
                        // columnIndex goes through Int32.Parse, so a non-numeric value throws
                        // instead of returning null.
                        return new PortableViewColumnAppObject(new PortableViewAppObject((SqlScriptProjectItem)DatabaseProject.Instance.Items[pvw]), Int32.Parse(props["columnIndex"]));
                    }
                case "sqlFile":
                    {
                        // No lookup is made; the file name is wrapped whether or not the file
                        // exists.
                        string f = props["file"];
                        return new SqlFileAppObject { FileName = f };
                    }
                case "portableView":
                    return DeserializeProjectItemObject<SqlScriptProjectItem>(props, i => new PortableViewAppObject(i));
                case "sqlScript":
                    return DeserializeProjectItemObject<SqlScriptProjectItem>(props, i => new SqlScriptAppObject(i));
                case "diagram":
                    return DeserializeProjectItemObject<DiagramProjectItem>(props, i => new DiagramAppObject(i));
                case "dbsh":
                    return DeserializeProjectItemObject<DbshProjectItem>(props, i => new DbshAppObject(i));
                case "query":
                    return DeserializeProjectItemObject<QueryDesignProjectItem>(props, i => new QueryDesignAppObject(i));
                case "job":
                    return DeserializeProjectItemObject<JobProjectItem>(props, i => new JobAppObject(i));
                case "map":
                    return DeserializeProjectItemObject<MapProjectItem>(props, i => new MapAppObject(i));
                case "connection":
                    return DeserializeProjectItemObject<DatabaseProjectItem>(props, i => new DatabaseAppObject(i));
                case "workspace":
                    return DeserializeProjectItemObject<WorkspaceProjectItem>(props, i => new WorkspaceAppObject(i));
                case "widget":
                    return DeserializeProjectItemObject<UserWidgetProjectItem>(props, i => new WidgetAppObject(i));
                case "dbcmp":
                    return DeserializeProjectItemObject<ModelSyncProjectItem>(props, i => new ModelSyncAppObject(i));
                case "local_db":
                    return DeserializeProjectItemObject<LocalDbProjectItem>(props, i => new LocalDbAppObject(i));
                case "changeset":
                    return DeserializeProjectItemObject<ChangeSetProjectItem>(props, i => new ChangeSetAppObject(i));
                case "sql_profiler":
                    return DeserializeProjectItemObject<SqlProfilerProjectItem>(props, i => new SqlProfilerAppObject(i));
            }
            return null;
        }

        public virtual void InitializeTemplate(IRazorTemplate tpl)
        {
        }
        
        #region Object deletion and renaming

        /// <summary>
        /// Gets type of database object. This type is used for filtering in multiselect operations, for generating of SQL templates etc.
        /// </summary>
        public virtual string ObjectType
        {
            get
            {
                // Strips the AppObject suffix from the runtime class name, so TableAppObject gives
                // "Table"; a class name without the suffix is returned unchanged.
                string tp = this.GetType().Name;
                if (tp.EndsWith("AppObject"))
                    return tp.Substring(0, tp.Length - "AppObject".Length);
                return tp;
            }
        }

        /// <summary>
        /// Gets reference to corresponding object in database structure
        /// </summary>
        public virtual DatabaseObjectInfo DatabaseObject
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Objects backed by a structure entry default to being dropped from the database; all
        /// others cannot be deleted unless a subclass overrides this.
        /// </summary>
        public virtual AppObjectDeletionMode DeletionMode
        {
            get
            {
                if (this.DatabaseObject != null)
                    return AppObjectDeletionMode.DropFromDatabase;
                else
                    return AppObjectDeletionMode.DeleteNotAllowed;
            }
        }

        /// <summary>
        /// Determines, that object derives from "package" content.
        /// Rename and Delete is not allowed.
        /// </summary>
        public virtual bool IsPackageContent
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// DeleteAppObjects calls this only for objects in DeleteLocalObject mode; the base throws,
        /// so a subclass that returns that mode must override it.
        /// </summary>
        public virtual void DeleteLocalObject()
        {
            throw new NotImplementedError("DBSH-00144");
        }

        /// <summary>
        /// For package content the item is hidden rather than merely disabled.
        /// </summary>
        [PopupMenuVisible("Delete")]
        public virtual bool DeleteVisible()
        {
            return !this.IsPackageContent;
        }

        /// <summary>
        /// Enabled when some deletion mode is allowed and the object is not on a linked server.
        /// </summary>
        [PopupMenuEnabled("Delete")]
        public bool CallDeleteEnabled()
        {
            return this.DeletionMode != AppObjectDeletionMode.DeleteNotAllowed && !this.IsOnLinkedServer;
        }

        /// <summary>
        /// OfType drops any selected entries that are not AppObjects.
        /// </summary>
        [PopupMenu("Delete", MultiMode = MultipleMode.NativeMulti, ImageName = "/Images/deletesmall.png")]
        public void CallDelete(object[] objs)
        {
            DeleteAppObjects(objs.OfType<AppObject>().ToList());
        }

        public void Delete()
        {
            DeleteAppObjects(new List<AppObject> { this });
        }

        /// <summary>
        /// The whole batch must share one deletion mode, and mixed modes are rejected before
        /// anything happens. Local objects are deleted one by one after a single confirmation that
        /// lists them all. Database objects must also share one resolved connection and then go
        /// through one drop plan. An empty list, or a batch whose only mode is DeleteNotAllowed,
        /// does nothing.
        /// </summary>
        public static void DeleteAppObjects(List<AppObject> objs)
        {
            if (objs.Count == 0)
                return;

            List<AppObjectDeletionMode> modes = objs.Select(x => x.DeletionMode).Distinct().ToList();
            if (modes.Count > 1)
            {
                Injecting.Dialog.Error("Cannot delete database and local objects in one batch");
                return;
            }
            else if (modes[0] == AppObjectDeletionMode.DeleteLocalObject)
            {
                string message = String.Format("Really permanently delete following {0} items?\n{1}", objs.Count, objs.Select(s => s.ToString()).CreateDelimitedText("\n"));
                if (Injecting.Dialog.Confirm(message))
                {
                    foreach (AppObject o in objs)
                    {
                        o.DeleteLocalObject();
                    }
                }
            }
            else if (modes[0] == AppObjectDeletionMode.DropFromDatabase)
            {
                // Objects that resolve to more than one distinct connection are rejected, because
                // one drop script targets one database.
                List<DatabaseConnection> conns = objs.Select(x => x.GetDatabaseConnection()).Distinct().ToList();
                if (conns.Count > 1)
                {
                    Injecting.Dialog.Error("Cannot delete objects from more databases in one batch");
                    return;
                }

                DropFromDatabase(conns[0], objs.Select(x => x.DatabaseObject).ToList());
            }
        }

        
        /// <summary>
        /// Builds the drop script by diffing two clones of the structure: the objects are dropped
        /// from the target clone, and AlterDatabase records the difference in a plan over the
        /// source clone. The plan then gets logical dependencies and dialect transforms. The user
        /// sees the rendered script first, and only on confirmation is the plan run and analysis
        /// requested. Being async void, the method cannot be awaited by its callers.
        /// </summary>
        public static async void DropFromDatabase(DatabaseConnection connection, List<DatabaseObjectInfo> objs)
        {
            // Two separate clones leave the live structure untouched and give the diff a before
            // state and an after state.
            var dbsource = connection.Structure.CloneDatabase();
            var dbtarget = connection.Structure.CloneDatabase();

            var plan = new AlterPlan(dbsource);
            var processor = dbtarget.AlterProcessor;
            foreach (var obj in objs)
            {
                processor.DropObject(obj);
            }

            DbDiffTool.AlterDatabase(plan, dbsource, dbtarget, new DbDiffOptions());

            var caps = connection.Dialect.Factory.DumperCaps;

            // Both the dependency and transform steps take the dialect's dumper capabilities.
            plan.AddLogicalDependencies(caps, new DbDiffOptions());
            plan.Transform(caps, new DbDiffOptions());

            // The script shown for confirmation and the one actually run come from separate
            // runners over the same plan.
            string script = connection.GenerateScript(dmp =>
            {
                plan.CreateRunner().Run(dmp, new DbDiffOptions());
            });
            
            if (Injecting.Dialog.ConfirmSql(script, connection))
            {
                await connection.InvokeScript(dmp =>
                {
                    plan.CreateRunner().Run(dmp, new DbDiffOptions());
                }, true);
                connection.RequestAnalysis(false);
            }
        }

        [PopupMenuVisible("Rename")]
        public virtual bool RenameVisible()
        {
            return !this.IsPackageContent;
        }

        /// <summary>
        /// Enabled only for objects that supply a rename source, which also seeds the input box,
        /// and that are not on a linked server.
        /// </summary>
        [PopupMenuEnabled("Rename")]
        public bool RenameEnabled()
        {
            return GetRenameSource() != null && !this.IsOnLinkedServer;
        }


        /// <summary>
        /// A null from the input box means the user cancelled and nothing happens; any other text
        /// goes to DoRename unchecked.
        /// </summary>
        [PopupMenu("Rename", ImageName = "/Images/renamesmall.png")]
        public void Rename()
        {
            var source = GetRenameSource();
            string newName = Injecting.Dialog.InputBox("Please type new name", source);
            if (newName != null)
            {
                DoRename(newName);
            }
        }

        public virtual string GetRenameSource()
        {
            return null;
        }

        public virtual async void DoRename(string newName)
        {
        }

        /// <summary>
        /// Generates the script from the rename action, shows it for confirmation, and only then
        /// runs the same action and requests analysis. Unlike DropFromDatabase, it passes false as
        /// the second argument of InvokeScript.
        /// </summary>
        protected async Task RenameDatabaseObject(Action<ISqlDumper> rename)
        {
            DatabaseConnection connection = this.GetDatabaseConnection();
            string script = connection.GenerateScript(rename);

            if (Injecting.Dialog.ConfirmSql(script, connection))
            {
                await connection.InvokeScript(rename, false);
                connection.RequestAnalysis(false);
            }
        }
        #endregion


        #region Tree
        public virtual void GetNestedCollections(List<TreeCollection> collections)
        {
        }

        public virtual string GetTreeTitle(TreeManager manager)
        {
            return DisplayName;
        }

        /// <summary>
        /// Defaults to DisplayName, the same text GetTreeTitle returns.
        /// </summary>
        public virtual string TreeIdentifier
        {
            get { return this.DisplayName; }
        }

        #endregion

        public override string ToString()
        {
            return this.DisplayName;
        }


        /// <summary>
        /// True only when an explicit or current connection item exists and names a linked server;
        /// delete and rename are disabled in that case.
        /// </summary>
        public bool IsOnLinkedServer
        {
            get
            {
                return Connection != null && Connection.LinkedServerName != null;
            }
        }

        /// <summary>
        /// Off a linked server this returns a new empty LinkedDatabaseInfo rather than null.
        /// </summary>
        public LinkedDatabaseInfo LinkedInfo
        {
            get
            {
                if (IsOnLinkedServer)
                    return Connection.LinkedInfo;
                return new LinkedDatabaseInfo();
            }
        }

        public virtual string UserWidgetTargetCacheKey
        {
            get
            {
                return null;
            }
        }


        /// <summary>
        /// Adds one SQL widget miner per applicable SQL generator. For a single object it also adds
        /// a user widget miner for each project widget whose target this object accepts. Any
        /// exception is written to errorsSb with the class name and message instead of propagating,
        /// and miners added before the failure stay in the collection.
        /// </summary>
        public virtual void GetDetails(DetailWidgetCollection detailCollection, IShellContext context, System.Text.StringBuilder errorsSb, bool multipleObjects)
        {
            try
            {
                HashSet<ISqlGenerator> queries = new HashSet<ISqlGenerator>();
                GetSqlTemplates(queries, context);
                foreach (ISqlGenerator query in queries)
                    detailCollection.Add(new SqlWidgetMiner(query));

                if (!multipleObjects)
                {
                    foreach (UserWidgetProjectItem item in DatabaseProject.Instance.GetItems<UserWidgetProjectItem>())
                    {
                        if (this.IsCompatibleWithTarget(item.Target))
                        detailCollection.Add(new UserWidgetMiner(item));
                    }
                }
                    
            }
            catch (Exception e)
            {
                errorsSb.AppendLine("Error when classifying object " + this.GetType().FullName);
                errorsSb.AppendLine(e.Message);
            }
        }

        public virtual void GetColumnsLikeItems(string widget, ColumnsLikeGridWidgetModel model)
        {
        }
        

        /// <summary>
        /// The base accepts no target, so GetDetails adds no user widgets unless a subclass
        /// overrides this.
        /// </summary>
        public virtual bool IsCompatibleWithTarget(UserWidgetTarget target)
        {
            return false;
        }

        public virtual string GetUserWidgetSqlInitialization()
        {
            return null;
        }

        public virtual UserWidgetTarget GetDefaultUserWidgetTarget()
        {
            return null;
        }

        /// <summary>
        /// For example, a TableAppObject whose DisplayName is Orders gives "Table Orders".
        /// </summary>
        public virtual string GetSingleDisplayText()
        {
            return this.ObjectType + " " + this.DisplayName;
        }

        /// <summary>
        /// When every object has this runtime type, for example three TableAppObjects, this returns
        /// "3 Tables". A mixed list returns null, so the caller must choose other text.
        /// </summary>
        public virtual string GetMultipleDisplayText(List<AppObject> objects)
        {
            if (objects.All(x => x.GetType() == this.GetType()))
                return String.Format("{0} {1}s", objects.Count, ObjectType);
            return null;
        }

        /// <summary>
        /// Wraps the SQL in a Script and hands it to MainWindowModel.RunProcess with the given
        /// message. A null Connection leaves the script's connection null; otherwise the full
        /// connection string gets a fixed scheme prefix. Transactions are off unless useTransaction
        /// is passed.
        /// </summary>
        protected void RunSqlProcess(string sql, string msg, bool useTransaction = false)
        {
            Script script = new Script
            {
                Command = sql,
            };
            script.Connection = Connection == null ? null : "sqlserver://" + Connection.FullConnectionString;
            script.UseTransactions = useTransaction;

            MainWindowModel.Instance.RunProcess(script, msg);                
        }
    }
}
