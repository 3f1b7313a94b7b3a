/*
 * Edits a change set (row inserts, updates and deletes against database tables) and turns it into
 * SQL for a live preview, a new SQL window or direct execution. Items holds every entry, and the
 * Inserts, Updates and Deletes views filter it by kind. Each edit goes through Modify, which
 * rebuilds the preview from GetDbShellObject unless a load is under way. The same ChangeSetModel
 * is saved as XML for the editor text and read back by SetEditorText. DeleteReferenceViewModel
 * rows let the user drop tables from cascade deletion through DeleteSkipList, which they share
 * with the editor.
 */
using DbShell.Driver.Common.ChangeSet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml;
using ICSharpCode.AvalonEdit.Document;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.Project;
using TeldaVan.Core.ContentModels;
using System.Windows;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetEditorViewModel : TextFileViewModel
    {
        /// <summary>
        /// Holds entries of all kinds in the order they were added or loaded; the per-kind lists
        /// and counts below are all derived from it.
        /// </summary>
        public List<ChangeSetEditorItemModel> Items { get; private set; }

        public ICommand ExecuteChangeSetCommand { get; private set; }
        public ICommand GenerateSqlCommand { get; private set; }

        public TextDocument SqlPreviewDocument { get; set; }


        public ICommand CheckAllDeleteReferencesCommand { get; private set; }
        public ICommand UncheckAllDeleteReferencesCommand { get; private set; }

        
        /// <summary>
        /// Each read builds a new filtered list, so adding to or removing from the returned list
        /// leaves Items unchanged.
        /// </summary>
        public List<ChangeSetEditorItemModel> Inserts { get { return Items.Where(x => x.ItemType == ChangeSetItemType.Insert).ToList(); } }
        public List<ChangeSetEditorItemModel> Updates { get { return Items.Where(x => x.ItemType == ChangeSetItemType.Update).ToList(); } }
        public List<ChangeSetEditorItemModel> Deletes { get { return Items.Where(x => x.ItemType == ChangeSetItemType.Delete).ToList(); } }

        public int InsertCount { get { return Items.Count(x => x.ItemType == ChangeSetItemType.Insert); } }
        public int UpdateCount { get { return Items.Count(x => x.ItemType == ChangeSetItemType.Update); } }
        public int DeleteCount { get { return Items.Count(x => x.ItemType == ChangeSetItemType.Delete); } }

        private bool _deleteReferencesCascade;

        public bool DeleteReferencesCascade
        {
            get { return _deleteReferencesCascade; }
            set
            {                           
                // The flag stays false when the "cascade_operations" feature is missing, even if
                // true is assigned, so a file saved with the flag on loads with it off.
                _deleteReferencesCascade = value && Licensing.HasFeature("cascade_operations");
                NotifyChanged("DeleteReferencesCascade");
                Modify();                
            }
        }

        /// <summary>
        /// Marks the file changed, regenerates the SQL preview and re-raises the properties whose
        /// values depend on Items and the flags.
        /// </summary>
        public override void Modify()
        {
            base.Modify();
            // During LoadFromChangeSet each setter calls Modify; skipping the preview here avoids
            // generating SQL from half-loaded state, and the load refreshes it once at the end.
            if (!_loading) RefreshPreview();            
            NotifyChanged("UpdateReferencesEnabled");
            NotifyChanged("DeleteReferencesCascadeEnabled");
            NotifyChanged("DeletedReferences");
        }

        
        private bool _updateReferences;

        public bool UpdateReferences
        {
            get { return _updateReferences; }
            set
            {                
                _updateReferences = value && Licensing.HasFeature("cascade_operations");
                NotifyChanged("UpdateReferences");
                Modify();                
            }
        }

        private bool _disableReferencedForeignKeys;

        public bool DisableReferencedForeignKeys
        {
            get { return _disableReferencedForeignKeys; }
            set
            {
                _disableReferencedForeignKeys = value && Licensing.HasFeature("cascade_operations");
                NotifyChanged("DisableReferencedForeignKeys");
                Modify();
            }
        }

        /// <summary>
        /// May be null; SQL generation and execution then fall back to DatabaseConnection.Current
        /// at the moment of use.
        /// </summary>
        private DatabaseConnectionBase _connection;

        private ChangeSetEditorItemModel _selectedItem;

        public ChangeSetEditorItemModel SelectedItem
        {
            get { return _selectedItem; }
            // Raises every selection-derived property, because the per-kind selections and
            // visibility flags all read _selectedItem.
            set
            {
                _selectedItem = value;
                NotifyChanged("SelectedItem");
                NotifyChanged("SelectedInsertItem");
                NotifyChanged("SelectedUpdateItem");
                NotifyChanged("SelectedDeleteItem");
                NotifyChanged("IsSelectedItem");
                NotifyChanged("IsConditionVisible");
                NotifyChanged("IsValuesVisible");
                NotifyChanged("IsInsertVisible");
                NotifyChanged("IsUpdateVisible");
                NotifyChanged("IsDeleteVisible");
            }
        }

        public bool IsConditionVisible { get { return SelectedItem != null && SelectedItem.ItemType != ChangeSetItemType.Insert; } }
        public bool IsValuesVisible { get { return SelectedItem != null && SelectedItem.ItemType != ChangeSetItemType.Delete; } }

        public bool IsInsertVisible { get { return SelectedItem != null && SelectedItem.ItemType == ChangeSetItemType.Insert; } }
        public bool IsUpdateVisible { get { return SelectedItem != null && SelectedItem.ItemType == ChangeSetItemType.Update; } }
        public bool IsDeleteVisible { get { return SelectedItem != null && SelectedItem.ItemType == ChangeSetItemType.Delete; } }


        /// <summary>
        /// Returns the selection only when it is an insert, so a list bound to inserts shows no
        /// selection while an update or delete is selected; the setter writes through to
        /// SelectedItem.
        /// </summary>
        public ChangeSetEditorItemModel SelectedInsertItem
        {
            get
            {
                if (_selectedItem == null || _selectedItem.ItemType != ChangeSetItemType.Insert) return null;
                return _selectedItem;
            }
            set { SelectedItem = value; }
        }

        
        public ChangeSetEditorItemModel SelectedDeleteItem
        {
            get
            {
                if (_selectedItem == null || _selectedItem.ItemType != ChangeSetItemType.Delete) return null;
                return _selectedItem;
            }
            set { SelectedItem = value; }
        }

        public ChangeSetEditorItemModel SelectedUpdateItem
        {
            get
            {
                if (_selectedItem == null || _selectedItem.ItemType != ChangeSetItemType.Update) return null;
                return _selectedItem;
            }
            set { SelectedItem = value; }
        }

        public List<string> AvailableTables
        {
            get
            {
                // Lists the full names of all tables in DatabaseStructure, so it follows
                // UseDatabaseStructure when that is set.
                return DatabaseStructure.Tables.Select(x => x.FullName.ToString()).ToList();
            }
        }

        public bool IsSelectedItem { get { return SelectedItem != null; } }

        public ICommand AddItemCommand { get; private set; }
        public ICommand RemoveItemCommand { get; private set; }

        public ChangeSetEditorViewModel() : this(null) { }

        /// <summary>
        /// Tables excluded from cascade deletion. DeleteReferenceViewModel edits this list
        /// directly, and GetDbShellObject copies it into the model.
        /// </summary>
        public List<NameWithSchema> DeleteSkipList = new List<NameWithSchema>();

        

        public ChangeSetEditorViewModel(DatabaseConnectionBase connection)
        {
            Items = new List<ChangeSetEditorItemModel>();
            // The command parameter must be the name of a ChangeSetItemType, e.g. "Delete";
            // Enum.Parse throws for any other text.
            AddItemCommand = new RelayCommand(p => AddItem((ChangeSetItemType)Enum.Parse(typeof(ChangeSetItemType), p.ToString())));
            ExecuteChangeSetCommand = new RelayCommand(p => ExecuteChangeSet());
            // CanExecute is true for a null parameter; otherwise the parameter names a kind and
            // removal is allowed only when the selected item is of that kind.
            RemoveItemCommand = new RelayCommand(p => RemoveItem(), p => p == null ||  (SelectedItem != null && SelectedItem.ItemType == (ChangeSetItemType)Enum.Parse(typeof(ChangeSetItemType), p.ToString())));
            CheckAllDeleteReferencesCommand = new RelayCommand(x=> CheckAllDeleteReferences());
            UncheckAllDeleteReferencesCommand = new RelayCommand(x => UncheckAllDeleteReferences());
            GenerateSqlCommand = new RelayCommand(p => GenerateSqlToWindow());
            
            SqlPreviewDocument = new ICSharpCode.AvalonEdit.Document.TextDocument();
            _connection = connection;
        }

        /// <summary>
        /// Unchecks every row by putting each table currently listed in DeletedReferences into the
        /// skip list, after clearing it so no name appears twice.
        /// </summary>
        private void UncheckAllDeleteReferences()
        {
            DeleteSkipList.Clear();
            foreach (var r in DeletedReferences)
            {
                DeleteSkipList.Add(r.TargetTable);
            }
            NotifyChanged("DeletedReferences");
            Modify();
        }

        /// <summary>
        /// An empty skip list means every listed table is checked.
        /// </summary>
        private void CheckAllDeleteReferences()
        {
            DeleteSkipList.Clear();
            NotifyChanged("DeletedReferences");
            Modify();
        }

        private void GenerateSqlToWindow()
        {
            MainWindow.MainWindowModel.Instance.NewSqlWindow(GenerateSql(), null, false, null, true, false);
        }

        /// <summary>
        /// Removes the current selection, then re-raises the per-kind lists and regenerates the
        /// preview through Modify.
        /// </summary>
        private void RemoveItem()
        {
            Items.Remove(SelectedItem);
            NotifyChangedItems();
            Modify();
        }

        private void AddItem(ChangeSetItemType type)
        {
            Items.Add(new ChangeSetEditorItemModel(this)
            {
                ItemType = type,                
            });
            NotifyChangedItems();
        }

        /// <summary>
        /// Keeps the selection before raising the list notifications and reassigns it afterwards
        /// when it is still in Items, which raises every selection-derived property again.
        /// </summary>
        public void NotifyChangedItems()
        {
            var tmp = SelectedItem;
            NotifyChanged("Inserts");
            NotifyChanged("Updates");
            NotifyChanged("Deletes");
            NotifyChanged("InsertCount");
            NotifyChanged("UpdateCount");
            NotifyChanged("DeleteCount");
            if (Items.Contains(tmp)) SelectedItem = tmp;
        }

        public override string Extension
        {
            get { return "changeset"; }
        }

        public override string GeneratedPrefix
        {
            get { return "Change set"; }
        }
        

        public override void ReloadProjectItemsViewModel()
        {
            MainWindow.MainWindowModel.Instance.ReloadProjectItemLists<ChangeSetProjectItem>();
        }

        protected override string DialogFilter
        {
            get { return "Change sets (*.changeset)|*.changeset"; }
        }

        protected override ContentBasedProjectItem CreateProjectItem()
        {
            return new ChangeSetProjectItem(Project.DatabaseProject.Instance);
        }
        
        public override string Image
        {
            get { return "/Images/changeset_small.png"; }
        }


        /// <summary>
        /// Builds the model from the per-kind views, so output is grouped as inserts, updates and
        /// deletes whatever order Items has. Each cast expects an item's GetDbShellObject to return
        /// the type matching its kind. The skip list is copied, so later checkbox changes do not
        /// alter a model already built.
        /// </summary>
        public ChangeSetModel GetDbShellObject()
        {
            ChangeSetModel changeSet = new ChangeSetModel();
            foreach (var insertItem in Inserts) changeSet.Inserts.Add((ChangeSetInsertItem)insertItem.GetDbShellObject());
            foreach (var updateItem in Updates) changeSet.Updates.Add((ChangeSetUpdateItem)updateItem.GetDbShellObject());
            foreach (var deleteItem in Deletes) changeSet.Deletes.Add((ChangeSetDeleteItem)deleteItem.GetDbShellObject());
            changeSet.UpdateReferences = UpdateReferences;
            changeSet.DisableReferencedForeignKeys = DisableReferencedForeignKeys;
            
            changeSet.DeleteReferencesCascade = DeleteReferencesCascade;
            changeSet.DeleteSkipList = new List<NameWithSchema>(DeleteSkipList);
            return changeSet;
        }

        /// <summary>
        /// Generates the SQL, shows it for confirmation, and only when confirmed runs the script
        /// and then requests a new analysis of the database.
        /// </summary>
        private async void ExecuteChangeSet()
        {
            string sql = GenerateSql();
            var conn = (_connection ?? DatabaseConnection.Current) as DatabaseConnection;
            if (Dialog.ConfirmSql(sql, conn))
            {
                await conn.InvokeScript(sql);
                await conn.RequestAnalysis(false);
            }
        }

        /// <summary>
        /// Writes SQL through a dumper created by the connection, falling back to the current one,
        /// and resolves tables against DatabaseStructure.
        /// </summary>
        private string GenerateSql()
        {
            ChangeSetModel changeSet = GetDbShellObject();
            StringWriter sw = new StringWriter();
            ISqlDumper sqlDumper = (_connection ?? DatabaseConnection.Current).CreateDumper(sw, null);
            changeSet.DumpSql(sqlDumper, DatabaseStructure);
            return sw.ToString();
        }


        private void RefreshPreview()
        {
            var sql = GenerateSql();
            SqlPreviewDocument.Text = sql;
        }

        /// <summary>
        /// Saves the model's properties under a "ChangeSet" root element; SetEditorText reads this
        /// format back.
        /// </summary>
        public override string GetEditorText()
        {
            XmlDocument xml = XmlTool.CreateDocument("ChangeSet", false);
            XmlTool.SaveProperties(GetDbShellObject(), xml.DocumentElement);
            StringWriter sw = new StringWriter();
            xml.Save(sw);
            return sw.ToString();
        }

        /// <summary>
        /// Parses the XML, loads it into a fresh model and then into the editor. Unmodify runs last
        /// because the flag setters inside LoadFromChangeSet call Modify.
        /// </summary>
        public override void SetEditorText(string value)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(value);
            ChangeSetModel changeSet = new ChangeSetModel();
            XmlTool.LoadProperties(changeSet, xml.DocumentElement);
            LoadFromChangeSet(changeSet);
            Unmodify();
        }

        

        /// <summary>
        /// Replaces Items with the loaded entries in insert, update, delete order and sets the
        /// flags through their setters, so licensing still applies. The finally block clears
        /// _loading even when an item fails to load; the preview is refreshed only after a
        /// successful load.
        /// </summary>
        public void LoadFromChangeSet(ChangeSetModel changeSet)
        {
            try
            {
                _loading = true;
                Items.Clear();
                foreach (var item in changeSet.Inserts)
                {
                    Items.Add(ChangeSetEditorItemModel.LoadItem(this, item));
                }
                foreach (var item in changeSet.Updates)
                {
                    Items.Add(ChangeSetEditorItemModel.LoadItem(this, item));
                }
                foreach (var item in changeSet.Deletes)
                {
                    Items.Add(ChangeSetEditorItemModel.LoadItem(this, item));
                }
                UpdateReferences = changeSet.UpdateReferences;
                DisableReferencedForeignKeys = changeSet.DisableReferencedForeignKeys;
                
                DeleteReferencesCascade = changeSet.DeleteReferencesCascade;
                // Replaces the list instance rather than filling it; DeleteReferenceViewModel
                // reads it through the editor each time, so it sees the new list.
                DeleteSkipList = new List<NameWithSchema>(changeSet.DeleteSkipList);
                
            }
            finally
            {
                _loading = false;
            }

            RefreshPreview();
        }

        /// <summary>
        /// True only inside LoadFromChangeSet; Modify checks it to skip preview generation.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// When set, overrides the current connection's structure for table lists, cascade lookup
        /// and SQL generation.
        /// </summary>
        public DatabaseInfo UseDatabaseStructure;

        public DatabaseInfo DatabaseStructure
        {
            get { return UseDatabaseStructure ?? DatabaseConnection.CurrentStructure; }
        }


        /// <summary>
        /// True when at least one item offers an enabled referenced-delete option and the
        /// "cascade_operations" feature is present.
        /// </summary>
        public bool DeleteReferencesCascadeEnabled
        {
            get { return Items.Any(x => x.AddDeleteReferencedVisible() && x.AddDeleteReferencedEnabled()) && Licensing.HasFeature("cascade_operations"); }
        }

        /// <summary>
        /// Same rule as DeleteReferencesCascadeEnabled, but for the update-relations option.
        /// </summary>
        public bool UpdateReferencesEnabled
        {
            get { return Items.Any(x => x.UpdateRelationsVisible() && x.UpdateRelationsEnabled()) && Licensing.HasFeature("cascade_operations"); }
        }

        /// <summary>
        /// Collects each delete item's table plus every target table of its cascade deletions into
        /// a set, then sorts the names. Example: a delete from A that cascades to B and C, plus a
        /// delete from B, yields A, B and C, one row each. Delete items whose table is not found
        /// add nothing. New row objects are built on every read.
        /// </summary>
        public List<DeleteReferenceViewModel> DeletedReferences
        {
            get
            {                
                HashSet<NameWithSchema> items = new HashSet<NameWithSchema>();

                foreach (var item in Items)
                {
                    if (item.ItemType == ChangeSetItemType.Delete)
                    {
                        var tbl = item.FindTableInfo();
                        if (tbl != null)
                        {
                            items.Add(tbl.FullName);
                            foreach (var c in ((ChangeSetDeleteItem)item.GetDbShellObject()).GenerateCascadeDeletions(DatabaseStructure))
                            {
                                items.Add(c.TargetTable);
                            }
                        }
                    }
                }

                List<NameWithSchema> names = new List<NameWithSchema>(items);
                names.Sort();
                return names.Select(x => new DeleteReferenceViewModel(this) { TargetTable = x }).ToList();
            }
        }

        
    }

    /// <summary>
    /// One checkbox row per table that a delete would reach, directly or by cascade.
    /// </summary>
    public class DeleteReferenceViewModel : ViewModelBase
    {
        public ChangeSetEditorViewModel _editor;

        public NameWithSchema TargetTable { get; set; }

        public DeleteReferenceViewModel(ChangeSetEditorViewModel editor)
        {
            _editor = editor;
        }

        /// <summary>
        /// Checked means the table is absent from the skip list. Unchecking adds it only if
        /// missing, so the list holds each name at most once and a single Remove fully re-checks
        /// it; Modify then regenerates the preview.
        /// </summary>
        public bool IsChecked
        {
            get { return !_editor.DeleteSkipList.Contains(TargetTable); }
            set
            {
                if (value)
                {
                    _editor.DeleteSkipList.Remove(TargetTable);
                }
                else
                {
                    if (!_editor.DeleteSkipList.Contains(TargetTable)) _editor.DeleteSkipList.Add(TargetTable);
                }
                _editor.Modify();
            }
        }

        /// <summary>
        /// Shows Name alone, so tables with the same name in different schemas display identically.
        /// </summary>
        public string DisplayName
        {
            get { return TargetTable.Name; }
        }
    }
}
