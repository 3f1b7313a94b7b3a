/*
 * Compares the structures of two chosen databases and lets the user apply a chosen subset of the
 * resulting alter steps to the target. Choosing either database, or a DatabaseStructureLoaded
 * message about either one, rebuilds the rows. Compare builds one plan from the target to the
 * source and matches each operation to a row by name. ExecuteJob builds the plan again and drops
 * each operation whose row or sub-row is unchecked, so the check boxes in DiffItems carry the
 * user's choice between the two passes. Only the chosen server and database names are kept as the
 * document text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common.DbDiff;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.ModelSync
{
    /// <summary>
    /// Model synchronization document (.dbcmp): compares the structure of a source (model) database
    /// with a target database and alters the target to match, for the checked objects, columns and
    /// keys only.
    /// </summary>
    public class ModelSyncViewModel : TextFileViewModel
    {
        private ModelSyncDiffItem _selectedDiffItem;

        public SimpleDatabaseChooseModel SourceDb { get; private set; } = new SimpleDatabaseChooseModel();
        public SimpleDatabaseChooseModel TargetDb { get; private set; } = new SimpleDatabaseChooseModel();

        public ObservableCollection<ModelSyncDiffItem> DiffItems { get; private set; } = new ObservableCollection<ModelSyncDiffItem>();

        public ModelSyncDiffItem SelectedDiffItem
        {
            get { return _selectedDiffItem; }
            set { _selectedDiffItem = value; NotifyChanged(nameof(SelectedDiffItem)); }
        }

        public ModelSyncViewModel()
        {
            // Both choosers share one handler, so a change on either side marks the document
            // modified and redoes the comparison.
            SourceDb.PropertyChanged += Db_PropertyChanged;
            TargetDb.PropertyChanged += Db_PropertyChanged;
            // Until a chosen database's structure is loaded, SourceStructure or TargetStructure is
            // null and Compare leaves the list empty; this handler rebuilds the rows once either
            // side's structure arrives.
            Messenger.Default.Register<DatabaseStructureLoaded>(this, msg =>
            {
                if (msg.ProjectItem == SourceDb.CurrentDatabase || msg.ProjectItem == TargetDb.CurrentDatabase)
                    Compare();
            });
        }

        void Db_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentDatabase")
            {
                Modify();
                Compare();
            }
        }

        DatabaseInfo SourceStructure
        {
            get { return SourceDb.CurrentDatabase?.DbConn?.Structure; }
        }

        DatabaseInfo TargetStructure
        {
            get { return TargetDb.CurrentDatabase?.DbConn?.Structure; }
        }

        /// <summary>
        /// Steps that turn the target structure into the source one.
        /// </summary>
        AlterPlan CreatePlan()
        {
            // The plan starts from the target and receives the steps that turn it into the source,
            // so the source acts as the model.
            var plan = new AlterPlan(TargetStructure);
            DbDiffTool.AlterDatabase(plan, TargetStructure, SourceStructure, new DbDiffOptions());
            return plan;
        }

        /// <summary>
        /// Fills the rows: every table (with its columns and keys) and routine of both databases,
        /// marked with the change the plan makes to it.
        /// </summary>
        public void Compare()
        {
            // The list is cleared before the null check, so a missing side shows no rows rather
            // than stale ones.
            DiffItems.Clear();
            SelectedDiffItem = null;
            if (SourceStructure == null || TargetStructure == null)
                return;
            var items = new List<ModelSyncDiffItem>();
            // Both databases are walked so that objects found on only one side also get a row;
            // Find merges equal names, e.g. "dbo.orders" in both gives one row whose Columns hold
            // the union of both column lists.
            foreach (var db in new[] { TargetStructure, SourceStructure })
            {
                foreach (var table in db.Tables)
                {
                    var item = ModelSyncDiffItem.Find(items, table.FullName.ToString());
                    foreach (var col in table.Columns)
                        ModelSyncDiffItem.Find(item.Columns, col.Name);
                    // The primary key slot may hold null, and constraints without a name can't be
                    // matched to plan steps by name, so both are skipped.
                    foreach (var key in new ConstraintInfo[] { table.PrimaryKey }.Concat(table.ForeignKeys).Concat(table.Indexes).Concat(table.Uniques).Concat(table.Checks))
                        if (key != null && key.ConstraintName != null)
                            ModelSyncDiffItem.Find(item.Keys, key.ConstraintName);
                }
                foreach (var obj in db.Views.Cast<NamedObjectInfo>().Concat(db.StoredProcedures).Concat(db.Functions).Concat(db.Triggers))
                    ModelSyncDiffItem.Find(items, obj.FullName.ToString());
            }
            // A whole-object step sets the row's action directly. A column or key step sets the
            // sub-row and turns an unchanged parent into Alter, so the parent starts checked too;
            // e.g. adding "email" to an otherwise unchanged "dbo.users" gives the parent Alter and
            // the "email" sub-row the step's action.
            foreach (var op in CreatePlan().Operations)
            {
                string sub;
                bool isColumn;
                var name = ModelSyncDiffItem.Describe(op, out sub, out isColumn);
                if (name == null)
                    continue;
                var item = ModelSyncDiffItem.Find(items, name);
                if (sub == null)
                {
                    // Setting ActionType also sets IsChecked, which resets any earlier choice for
                    // this row.
                    item.ActionType = op.Action;
                    continue;
                }
                if (item.ActionType == DbDiffActionType.Unchanged)
                    item.ActionType = DbDiffActionType.Alter;
                ModelSyncDiffItem.Find(isColumn ? item.Columns : item.Keys, sub).ActionType = op.Action;
            }
            // Changed rows sort first, because false orders before true, and then by name.
            foreach (var item in items.OrderBy(x => x.ActionType == DbDiffActionType.Unchanged).ThenBy(x => x.Name))
                DiffItems.Add(item);
        }

        /// <summary>
        /// A step runs only when its object row is checked and, for a column or key step, the
        /// same-named sub-row is checked too; a step whose name has no row is left out.
        /// </summary>
        bool IsIncluded(AlterOperation op)
        {
            string sub;
            bool isColumn;
            var name = ModelSyncDiffItem.Describe(op, out sub, out isColumn);
            var item = DiffItems.FirstOrDefault(x => x.Name == name);
            if (item == null || !item.IsChecked)
                return false;
            return sub == null || (isColumn ? item.Columns : item.Keys).Any(x => x.Name == sub && x.IsChecked);
        }

        public bool ExecuteJobEnabled()
        {
            return TargetDb.CurrentDatabase != null && DiffItems.Any(x => x.IsChecked);
        }

        /// <summary>
        /// Writes the script of the checked changes for the target's dialect, and runs it on the
        /// target after the user confirms it; the target is analysed again afterwards.
        /// </summary>
        public async void ExecuteJob()
        {
            if (SourceStructure == null || TargetStructure == null)
                return;
            var conn = TargetDb.CurrentDatabase.DbConn;
            var plan = CreatePlan();
            // Unchecked steps are removed before logical dependencies and the dialect transform
            // are applied to what remains.
            plan.Operations.RemoveAll(x => !IsIncluded(x));
            var caps = conn.Dialect.Factory.DumperCaps;
            plan.AddLogicalDependencies(caps, new DbDiffOptions());
            plan.Transform(caps, new DbDiffOptions());
            // This script is only generated so it can be shown for confirmation; after the user
            // agrees, the same plan is run again through InvokeScript.
            string script = conn.GenerateScript(dmp => plan.CreateRunner().Run(dmp, new DbDiffOptions()));
            if (Dialog.ConfirmSql(script, conn))
            {
                await conn.InvokeScript(dmp => plan.CreateRunner().Run(dmp, new DbDiffOptions()), true);
                // Analysing the target again refreshes its structure, so a later comparison starts
                // from the altered database.
                await conn.RequestAnalysis(false);
            }
        }

        public override string Extension
        {
            get { return "dbcmp"; }
        }

        public override string GeneratedPrefix
        {
            get { return "ModelSync"; }
        }

        public override string Image
        {
            get { return "/Images/compare_small.png"; }
        }

        protected override string DialogFilter
        {
            get { return "Model synchronization (*.dbcmp)|*.dbcmp"; }
        }

        protected override ContentBasedProjectItem CreateProjectItem()
        {
            return new ModelSyncProjectItem(DatabaseProject.Instance);
        }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<ModelSyncProjectItem>();
        }

        /// <summary>
        /// Nothing is written for an unchosen database, so when LoadDb finds no element it leaves
        /// that chooser as it is.
        /// </summary>
        static void SaveDb(XmlElement xml, string name, SimpleDatabaseChooseModel db)
        {
            if (db.CurrentDatabase == null)
                return;
            var el = xml.AddChild(name);
            el.SetAttribute("Server", db.CurrentDatabase.ServerItemName);
            el.SetAttribute("Database", db.CurrentDatabase.DatabaseName);
        }

        /// <summary>
        /// A server no longer in the project leaves the database unchosen.
        /// </summary>
        static void LoadDb(XmlElement xml, string name, SimpleDatabaseChooseModel db)
        {
            var el = xml.FindElement(name);
            ProjectItemBase server = null;
            // The project keys its items by lower-case name, so the stored server name is lowered
            // before the lookup.
            if (el != null && DatabaseProject.Instance.Items.TryGetValue(el.GetAttribute("Server").ToLower(), out server) && server is ServerProjectItem)
            {
                db.CurrentDatabase = DatabaseProject.Instance.GetDatabaseProjectItem((ServerProjectItem)server, el.GetAttribute("Database"));
                db.CurrentServer = db.CurrentDatabase?.ServerItem;
            }
        }

        public override string GetEditorText()
        {
            var xml = XmlTool.CreateDocument("ModelSync");
            SaveDb(xml.DocumentElement, "Source", SourceDb);
            SaveDb(xml.DocumentElement, "Target", TargetDb);
            using (var sw = new StringWriter())
            {
                xml.Save(sw);
                return sw.ToString();
            }
        }

        public override void SetEditorText(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                var xml = new XmlDocument();
                xml.LoadXml(value);
                LoadDb(xml.DocumentElement, "Source", SourceDb);
                LoadDb(xml.DocumentElement, "Target", TargetDb);
            }
            // Setting CurrentDatabase while loading fires the handler, which calls Modify;
            // Unmodify afterwards leaves a freshly loaded document unmodified.
            Unmodify();
        }
    }
}
