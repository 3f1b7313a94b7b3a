/*
 * Wraps one table's structure as an object the object tree, the details pane and context menus can
 * work with, reading everything from the Table field set at construction. Menu handlers either
 * build view models (table editor, diagram, query designer, data sync) and hand them to the main
 * window, or generate SQL through a dumper, show it for confirmation and run it. Backup handling
 * rests on TableBackupInfo parsing table names. A table whose name parses as a backup offers
 * restore, a table whose name does not parse offers backup creation, and backups are listed by
 * scanning every table of the owning database. Index and key lists are rebuilt on each call in a
 * fixed order and feed the tree, the details count and the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TeldaVan.Core.ContentModels;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.Interfaces;
using DbShell.Common;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Diagrams;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.TableEditor;
using TeldaVan.Core.TreeModel;
using DbShell.Driver.Common.DmlFramework;
using TeldaVan.Core.QueryDesign;
using TeldaVan.Core.DetailsView;
using TeldaVan.Core.Widgets.WidgetModels;
using TeldaVan.Core.Widgets.WidgetMiners;
using TeldaVan.Core.Widgets;
using System.Windows;
using System.Windows.Threading;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.AppObjects
{
    /// <summary>
    /// Table-backed kind of TableDataAppObject; apart from inherited state, only Table and
    /// DispayNameOverride are read by its members.
    /// </summary>
    public class TableAppObject : TableDataAppObject
    {
        /// <summary>
        /// Members here dereference it without null checks, so it must be non-null; the name-based
        /// constructor guarantees that, the other one does not check.
        /// </summary>
        public TableInfo Table;

        public TableAppObject(TableInfo table)
        {
            Table = table;
        }

        /// <summary>
        /// Looks the name up in DatabaseConnection.CurrentStructure rather than through this
        /// object's Connection, and throws when no table matches so that Table is never null
        /// afterwards.
        /// </summary>
        public TableAppObject(NameWithSchema name)
        {
            Table = DatabaseConnection.CurrentStructure.GetTable(name);

            if (Table == null)
                throw new Exception("DBSH-00114 Table not defined:" + name);
        }

        public override string Name { get { return Table.Name; } }
        public override string Schema { get { return Table.Schema; } }
        public int ColumnCount { get { return Table.Columns.Count; } }

        /// <summary>
        /// Reads a cached count from the connection's statistics, keyed by the table's full name;
        /// no query is sent. A missing connection, statistics, size data or entry all give 0, so 0
        /// means unknown as well as empty.
        /// </summary>
        public int RowCount
        {
            get
            {
                var connection = DatabaseConnection.GetConnection(Connection);
                if (connection == null || connection.Statistics == null || connection.Statistics.TablesSizes == null)
                    return 0;
                if (connection.Statistics.TablesSizes.RowCount.ContainsKey(Table.FullName))
                    return connection.Statistics.TablesSizes.RowCount[Table.FullName];
                return 0;
            }
        }

        public override TableDataViewModelBase CreateTableDataViewModel()
        {
            // The grid model is bound to this table and to the connection resolved from
            // Connection, which may be null.
            return new Core.ContentModels.TableViewModel(Table, DatabaseConnection.GetConnection(Connection));
        }

        [PopupMenu("Open data", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/table_datasmall.png", GroupName = "1", Weight = MenuWeights.OpenData, IsDefault = true)]
        public void OpenDataMenu()
        {
            OpenData(null);
        }

        [PopupMenu("Import wizard", MultiMode = MultipleMode.NativeMulti, ImageName = "/Images/importsmall.png", GroupName = "1", Weight = -8)]
        public void ImportWizard(object[] xobjs)
        {
            // The callback chooses a database tablespace as the import target and fills it with
            // the selected objects; it returns false when FillJobTablespace fails, otherwise true.
            DataTransferStep.ShowImportExport(step =>
            {
                var objs = xobjs.Cast<AppObject>().ToList();
                var transfer = step.ChooseTarget<DatabaseDataTransferTablespace>();
                if (!FillJobTablespace(objs, transfer, false))
                    return false;
                return true;
            });
        }

        public override void GetColumnsOrParams(List<ColumnOrParamAppObject> lst)
        {
            foreach (var item in Table.Columns)
            {
                lst.Add(new TableColumnAppObject(item));
            }
        }

        /// <summary>
        /// Same as the overload below, but into a new list.
        /// </summary>
        public List<IndexOrKeyAppObject> GetIndexesOrKeys(bool indexes, bool keys)
        {
            var lst = new List<IndexOrKeyAppObject>();
            GetIndexesOrKeys(lst, indexes, keys);
            return lst;
        }

        /// <summary>
        /// Items are added as primary key, foreign keys, indexes, unique constraints, then checks;
        /// the flags only skip groups. A table with a primary key, two foreign keys, one index and
        /// one unique constraint gives five items with both flags true, but only four (no index)
        /// with indexes false.
        /// </summary>
        public void GetIndexesOrKeys(List<IndexOrKeyAppObject> lst, bool indexes, bool keys)
        {
            if (keys)
            {
                // The primary key is optional, unlike the collections, which are iterated without
                // null checks.
                if (Table.PrimaryKey != null)
                    lst.Add(new PrimaryKeyAppObject(Table.PrimaryKey));

                foreach (var item in Table.ForeignKeys)
                {
                    lst.Add(new ForeignKeyAppObject(item));
                }
            }

            if (indexes)
            {
                foreach (var item in Table.Indexes)
                {
                    lst.Add(new IndexAppObject(item));
                }
            }

            if (keys)
            {
                foreach (var item in Table.Uniques)
                {
                    lst.Add(new UniqueAppObject(item));
                }

                foreach (var item in Table.Checks)
                {
                    lst.Add(new CheckAppObject(item));
                }
            }
        }

        /// <summary>
        /// The inherited contract includes every index and key.
        /// </summary>
        public override void GetIndexesOrKeys(List<IndexOrKeyAppObject> lst)
        {
            GetIndexesOrKeys(lst, true, true);
        }

        /// <summary>
        /// Matches on name and schema; when allowContent is set, column names are offered as
        /// content through a delegate, so the list is built only if the filter calls it.
        /// </summary>
        public override bool QuickSearchTest(string text, bool allowContent = true)
        {
            return QuickSearchTest(text, new FilterableObjectData
            {
                Name = Name,
                Schema = Schema,
                AllowContent = allowContent,
                GetContentFunc = () => Table.Columns.Select(x => x.Name).ToList()
            });
        }

        /// <summary>
        /// Base templates come first; because the set is a HashSet, a name the base already added
        /// is not duplicated.
        /// </summary>
        public override void GetPredefinedSqlTemplates(HashSet<string> templates)
        {
            base.GetPredefinedSqlTemplates(templates);

            templates.Add("CREATE");
            templates.Add("DROP");
            templates.Add("RENAME");
            templates.Add("CHANGE SCHEMA");
            templates.Add("CREATE REFERENCES");
            templates.Add("DROP REFERENCES");
            templates.Add("TRUNCATE");
        }

        public override string GetDefaultPredefinedSqlTemplate()
        {
            return "CREATE";
        }

        /// <summary>
        /// A template name not listed here writes nothing to the dumper.
        /// </summary>
        public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
        {
            switch (template)
            {
                case "CREATE":
                    dmp.CreateTable(Table);
                    dmp.EndCommand();
                    break;

                case "DROP":
                    dmp.DropTable(Table, true);
                    dmp.EndCommand();
                    break;

                case "RENAME":
                    // The current name is passed as the new name, so the generated statement
                    // renames the table to itself until the user edits it.
                    dmp.RenameTable(Table, Table.Name);
                    dmp.EndCommand();
                    break;

                case "CHANGE SCHEMA":
                    // Likewise uses the current schema as the target schema.
                    dmp.ChangeTableSchema(Table, Table.Schema);
                    dmp.EndCommand();
                    break;

                case "TRUNCATE":
                    {
                        dmp.Put("-- drop references&n");
                        DropReferences(dmp);
                        dmp.Put("&n");

                        dmp.Put("-- truncate table&n");
                        dmp.PutCmd("^truncate ^table %f", Table);
                        dmp.Put("&n");

                        dmp.Put("-- create references&n");
                        CreateReferences(dmp);
                    }
                    break;

                case "CREATE REFERENCES":
                    CreateReferences(dmp);
                    break;

                case "DROP REFERENCES":
                    DropReferences(dmp);
                    break;
            }
        }

        /// <summary>
        /// Uses the foreign keys returned by GetReferences, whose owner tables are the ones listed
        /// as dependent tables below, so these are keys in other tables pointing at this one.
        /// </summary>
        private void CreateReferences(ISqlDumper dmp)
        {
            foreach (var item in Table.GetReferences())
            {
                dmp.CreateForeignKey(item);
            }
        }

        private void DropReferences(ISqlDumper dmp)
        {
            foreach (var item in Table.GetReferences())
            {
                dmp.DropForeignKey(item);
            }
        }

        public override void DefaultAction()
        {
            OpenData(null);
        }

        /// <summary>
        /// The key is built from name and schema only, so two wrappers of the same table produce
        /// the same key.
        /// </summary>
        public override string GetCoveringObjectKey()
        {
            return PropertySerializer.Serialize("table", "name", Table.Name, "schema", Table.Schema);
        }

        public override string Image { get { return "/Images/tablesmall.png"; } }
        /// <summary>
        /// The override lets backup entries show their backup time instead of the table name.
        /// </summary>
        public override string DisplayName { get { return DispayNameOverride ?? Table.FullName.ToString(); } }

        public override string TreeIdentifier
        {
            get { return Table.FullName.ToString(); }
        }

        public override DmlfSource CreateDmlfSource(string alias)
        {
            return new DmlfSource { Alias = alias, TableOrView = Table.FullName };
        }

        /// <summary>
        /// A new descriptor is built on each read; with no connection the provider string is null.
        /// </summary>
        public override DbShell.Common.ITabularDataSource TabularSource
        {
            get
            {
                var res = new DbShell.Core.Table();
                res.Schema = Schema;
                res.Name = Name;
                res.LinkedInfo = LinkedInfo;
                res.Connection = Connection?.DbConn?.ProviderString;
                return res;
            }
        }

        public override string FavoriteDefaultGroupName
        {
            get { return "Tables"; }
        }

        [PopupMenuEnabled("Design table")]
        public bool DesignTableEnabled()
        {
            // Table design is disabled for tables reached through a linked server.
            return !IsOnLinkedServer;
        }

        [PopupMenu("Design table", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/table_edit_small.png", GroupName = "1", Weight = MenuWeights.Edit1)]
        public void DesignTable()
        {
            var model = new TableEditorViewModel(Table);
            model.RelatedConnection = Connection;
            MainWindowModel.Instance.OpenOrReuseDocument(model);
        }

        [PopupMenu("Create diagram", ImageName = "/Images/diagramsmall.png", MultiMode = MultipleMode.NativeMulti)]
        public void CreateDiagram(object[] objs)
        {
            var diag = new DiagramViewModel();
            diag.RelatedConnection = Connection;
            diag.AddTables(objs.OfType<TableAppObject>());
            // Tables referenced by the selected ones are added as well, starting from the tables
            // already in the diagram.
            diag.AddReferencedTables(diag.Tables);

            MainWindowModel.Instance.NewDiagramWindow(diag, null);

            // The relayout message is queued at ApplicationIdle, so it runs after the dispatcher
            // has finished the higher-priority work of creating the new diagram window.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => {

                Messenger.Default.Send(new RelayoutDiagramMessage(diag));

            }));
        }

        [PopupMenu("Design query", ImageName = "/Images/querydesign_small.png", MultiMode = MultipleMode.NativeMulti, RequiredFeature = "query_designer")]
        public void DesignQuery(object[] objs)
        {
            var model = new QueryDesignViewModel();
            model.RelatedConnection = Connection;
            model.CurrentSubquery.AddTables(objs.OfType<TableAppObject>());

            MainWindowModel.Instance.NewQueryDesignerWindow(model, null, false);
        }
        
        /// <summary>
        /// Hidden when this table is itself a backup (its name parses as one) or when there is no
        /// connection.
        /// </summary>
        [PopupMenuVisible("Create table backup")]
        public bool CreateTableBackupVisible()
        {
            return TableBackupInfo.TryParse(FullName) == null && Connection != null; 
        }
        

        [PopupMenu("Create table backup", ImageName = "/Images/backup_small.png", MultiMode = MultipleMode.NativeMulti, RequiredFeature="table_backup")]
        public void CreateTableBackup(object[] objs)
        {
            // Only table objects among the selection are backed up; an empty result does nothing.
            var tables = objs.OfType<TableAppObject>().Select(x => x.Table).ToList();

            if (!tables.Any())
                return;

            // One timestamp is shared by all selected tables, so backups created together carry
            // the same time in their names.
            var timestamp = DateTime.Now;

            // One SELECT INTO per table, each creating a new backup table whose name comes from
            // TableBackupInfo.CreateBackupName.
            var sql = Connection.DbConn.GenerateScript(dmp =>
            {
                foreach (var t in tables)
                {
                    dmp.PutCmd("^select * ^into %f ^from %f", TableBackupInfo.CreateBackupName(t.FullName, timestamp), t.FullName);
                }
            });

            if (Dialog.ConfirmSql(sql, DatabaseConnection.GetConnection(Connection)))
            {
                // For example, three tables give the title "Create backup of 3 tables".
                var title = tables.Count == 1 ? $"Create backup of table {tables[0].FullName}" : $"Create backup of {tables.Count} tables";

                RunSqlProcess(sql, title, false);
            }
        }

        /// <summary>
        /// Shown only when the feature is licensed and this table's name parses as a backup.
        /// </summary>
        [PopupMenuVisible("Restore from backup...")]
        public bool RestoreTableBackupVisible()
        {
            return Licensing.HasFeature("table_backup") && TableBackupInfo.TryParse(FullName) != null;
        }

        [PopupMenu("Restore from backup...", ImageName = "/Images/restore_small.png", MultiMode = MultipleMode.SingleOnly, RequiredFeature="table_backup")]
        public void RestoreTableBackup()
        {
            // Here this object is the backup; bakinfo.Table names the original table, and nothing
            // happens when that table is not found in the same database.
            var bakinfo = TableBackupInfo.TryParse(FullName);
            var tinfo = Table.OwnerDatabase.FindTable(bakinfo.Table);
            if (tinfo == null)
                return;

            // Without a primary key, rows cannot be matched, so the original is emptied and
            // refilled from the backup.
            if (tinfo.PrimaryKey == null)
            {
                var sql = DatabaseConnection.GenerateCurrentScript(dmp =>
                {
                    var cols = new List<string>();
                    foreach (var col in tinfo.Columns)
                    {
                        // Only columns present in both tables, matched by name, are copied, in the
                        // original table's order. If the original has A, B, C and the backup has A
                        // and C, A and C are copied and B is not listed in the insert.
                        if (Table.Columns.Any(x => x.Name == col.Name))
                            cols.Add(col.Name);
                    }

                    dmp.PutCmd("^delete ^from %f", bakinfo.Table);
                    dmp.PutCmd("^insert ^into %f (%,i) select %,i from %f", bakinfo.Table, cols, cols, FullName);
                });

                if (Dialog.ConfirmSql(sql, DatabaseConnection.GetConnection(Connection)))
                {
                    RunSqlProcess(sql, $"Restore {tinfo.FullName} backup", true);
                }
            }
            else
            {
                // With a primary key, the dialog model builds the restore SQL from both table
                // structures.
                var model = new RestoreTableBackupDialogModel(tinfo, Table);

                if (Dialog.ShowRestoreTableBackupDialog(model))
                {
                    RunSqlProcess(model.GenerateSql(), $"Restore {tinfo.FullName} backup", false);
                }
            }
        }


        [PopupMenu("Synchronize table data", MultiMode=MultipleMode.NativeMulti, ImageName="/Images/datasync_small.png", RequiredFeature="related_data_sync")]
        public void SynchronizeData(object[] xobjs)
        {
            // Accepts any table-data object in the selection, not only tables.
            var objs = xobjs.OfType<TableDataAppObject>().ToList();

            var rds = new TeldaVan.Core.RelatedDataSync.RelatedDataSyncViewModel();
            rds.Step.ChooseSource<DatabaseDataTransferTablespace>();
            rds.Step.RdsMappingModel.AddTables(objs);

            rds.Step.AddFlatTables(objs);
            // Tables are added both to the mapping model and as flat tables, and flat
            // synchronization is switched on before the window opens.
            rds.Step.IsFlatSynchronization = true;

            MainWindowModel.Instance.NewRelatedDataSyncWindow(null, rds, false);
        }

        void EditWidget(string file)
        {
            // Opens an existing widget file in the widget designer.
            MainWindowModel.Instance.OpenContentFile<WidgetDesignerModel>(file);
        }

        void AddWidget()
        {
            // Starts a new widget designer targeting this table by full name.
            MainWindowModel.Instance.NewWidgetDesignerWindow(UserWidgetTarget.FromTable(Table.FullName), null);
        }

        public override DatabaseObjectInfo DatabaseObject
        {
            get { return Table; }
        }

        public override string GetRenameSource()
        {
            return Table.Name;
        }

        public override void DoRename(string newName)
        {
            // The rename statement is produced inside RenameDatabaseObject's dumper callback.
            RenameDatabaseObject(dmp =>
            {
                dmp.RenameTable(Table, newName);
            });
        }

        public override string ToString()
        {
            return Table.FullName.ToString();
        }

        /// <summary>
        /// Each child collection is passed as a delegate; constraints use the keys-only list and
        /// indexes the indexes-only list, so each item appears in exactly one of the two.
        /// </summary>
        public override void GetNestedCollections(List<TreeCollection> collections)
        {
            base.GetNestedCollections(collections);

            collections.Add(new TreeCollection("Columns", "/Images/columnsmall.png", GetColumnsOrParams));
            collections.Add(new TreeCollection("Constraints", "/Images/foreign_keysmall.png", () => GetIndexesOrKeys(false, true)));
            collections.Add(new TreeCollection("Indexes", "/Images/indexsmall.png", () => GetIndexesOrKeys(true, false)));
            collections.Add(new TreeCollection("Referenced tables", "/Images/referencessmall.png", () => GetReferencedTables()));
            collections.Add(new TreeCollection("Dependend tables", "/Images/link_small.png", () => GetDependendTables()));

            // The backups node appears only when the table_backup feature is licensed.
            if (Licensing.HasFeature("table_backup"))
            {
                collections.Add(new TreeCollection("Table backups", "/Images/backup_small.png", () => GetTableBackups()));
            }
        }

        /// <summary>
        /// When set, replaces the full name in DisplayName; for backup entries it holds the backup
        /// time and serves as their sort key.
        /// </summary>
        public string DispayNameOverride;

        /// <summary>
        /// Empty when the table has no owning database.
        /// </summary>
        List<TableAppObject> GetTableBackups()
        {
            var res = new List<TableAppObject>();

            if (Table.OwnerDatabase == null)
                return res;

            foreach (var tab in Table.OwnerDatabase.Tables)
            {
                var bak = TableBackupInfo.TryParse(tab.FullName);
                // Names that do not parse give a null bak, which cannot equal FullName, so they
                // are skipped along with backups of other tables.
                if (bak?.Table != FullName)
                    continue;

                // The "s" format gives yyyy-MM-ddTHH:mm:ss; replacing T with a space yields the
                // displayed "yyyy-MM-dd HH:mm:ss".
                res.Add(new TableAppObject(tab) { DispayNameOverride = bak.BackupTime.ToString("s").Replace("T", " ") });
            }

            // That fixed-width format sorts as text in time order, so descending order puts the
            // newest backup first.
            res.SortByKeyDesc(x => x.DispayNameOverride);

            return res;
        }

        public List<TableAppObject> GetReferencedTables()
        {
            // One entry per foreign key, mapped to its referenced table, then passed through
            // Distinct.
            return Table.ForeignKeys.Select(x => new TableAppObject(x.RefTable)).Distinct().ToList();
        }

        public List<TableAppObject> GetDependendTables()
        {
            // One entry per incoming foreign key, mapped to the table that owns it.
            return Table.GetReferences().Select(x => new TableAppObject(x.OwnerTable)).Distinct().ToList();
        }

        /// <summary>
        /// Outside view-collection mode the cached row count is appended, e.g. "dbo.Orders (120)";
        /// missing statistics show as (0).
        /// </summary>
        public override string GetTreeTitle(TreeManager manager)
        {
            if (manager.Mode == TreeMode.ViewCollection)
                return DisplayName;

            return $"{DisplayName} ({RowCount})";
        }

        public override void GetDetails(DetailWidgetCollection detailCollection, IShellContext context, System.Text.StringBuilder errorsSb, bool multipleObjects)
        {
            base.GetDetails(detailCollection, context, errorsSb, multipleObjects);

            // The widget only receives the count; the rows are built again in GetColumnsLikeItems.
            var indexes = GetIndexesOrKeys(true, true);
            detailCollection.Add(new ColumnsLikeGridWidgetMiner("Indexes & Keys", "/Images/indexsmall.png", indexes.Count));
        }

        /// <summary>
        /// For "Columns" only a header is added to the base content. For "Indexes &amp; Keys" each
        /// row keeps its index or key object as MenuObject, so the row's context menu acts on that
        /// object.
        /// </summary>
        public override void GetColumnsLikeItems(string widget, ColumnsLikeGridWidgetModel model)
        {
            base.GetColumnsLikeItems(widget, model);
            if (widget == "Columns")
            {
                model.Config.Info5Header = "Reference";
            }

            if (widget == "Indexes & Keys")
            {
                model.Config.Info1Header = "Columns";
                model.Config.Info2Header = "Table";

                foreach (IndexOrKeyAppObject item in GetIndexesOrKeys(true, true))
                {
                    model.Collection.Add(new ColumnsLikeGridRow
                    {
                        MenuObject = item,
                        Image = item.Image,
                        Name = item.IndexOrKeyName,
                        Info1 = item.ColumnsText,
                        Info3 = item.TableName
                    });
                }
            }
        }
    }
}
