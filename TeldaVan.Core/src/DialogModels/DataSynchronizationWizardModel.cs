/*
 * Drives a wizard that picks a source and a target database, lists their tables, and turns the
 * user's choices into a new related-data synchronization editor. It has two modes: flat mode maps
 * each target table to a like-named source table through FlatItems, and related mode checks source
 * tables or views and target tables through SourceTablesAndViews and TargetRelatedTables.
 * Messenger notices about loaded structures trigger FillItems, which rebuilds the lists and keeps
 * earlier checks by name. A counter holds back the validation routines during bulk changes so they
 * run once afterwards. CreateSynchronization reads the final state and opens the editor window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using TeldaVan.Core.Utility;
using System.Windows.Input;
using TeldaVan.Core.Project;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.RelatedDataSync;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.MainWindow;
using System.Windows;

namespace TeldaVan.Core.DialogModels
{
    public class DataSynchronizationWizardModel : ViewModelBase
    {



        /// <summary>
        /// These page objects are never assigned in this class; AfterSourceTargetPage returns one
        /// of them depending on the mode.
        /// </summary>
        public object RelationMapPage;
        public object FlatMapPage;

        /// <summary>
        /// Each command rewrites the check on every flat item through SetFlatChecked: the key
        /// variant checks only items that are both key and source, the source variant checks items
        /// that have a source, and the other two set or clear every item.
        /// </summary>
        public ICommand CheckAllFlatCommand { get; private set; }
        public ICommand CheckAllWithKeyFlatCommand { get; private set; }
        public ICommand CheckAllWithSourceFlatCommand { get; private set; }
        public ICommand UncheckAllFlatCommand { get; private set; }



        public bool SaveToStoredProcedure
        {
            get { return _saveToStoredProcedure; }
            set { _saveToStoredProcedure = value; NotifyChanged("SaveToStoredProcedure"); }
        }

        public RunScriptMode RunScriptOn
        {
            get { return _runScriptOn; }
            // Choosing Current while no current database is selected keeps the previous mode and
            // shows a message; NotifyChanged still fires, so a bound control snaps back to the
            // kept value.
            set
            {
                if (value == RunScriptMode.Current)
                {
                    if (DatabaseConnection.CurrentItem == null)
                    {
                        value = _runScriptOn;
                        Core.Utility.Injecting.Dialog.Info("Current database is not selected");
                    }
                }
                _runScriptOn = value;
                NotifyChanged("RunScriptOn");
            }
        }

        public bool IsSingleSourceRelatedTable
        {
            get { return _isSingleSourceRelatedTable; }
            set { _isSingleSourceRelatedTable = value; NotifyChanged("IsSingleSourceRelatedTable"); }
        }

        public bool IsFlatSynchronization
        {
            get { return _isFlatSynchronization; }
            // AfterSourceTargetPage depends on this flag, so it is notified as well.
            set { _isFlatSynchronization = value; NotifyChanged("IsFlatSynchronization"); NotifyChanged("AfterSourceTargetPage"); }
        }

        public object AfterSourceTargetPage
        {
            get
            {
                if (!IsFlatSynchronization)
                {
                    return RelationMapPage;
                }
                return FlatMapPage;
            }
        }

        /// <summary>
        /// Treats the check boxes as a single choice: the getter returns the first checked source
        /// entry or null, and the setter checks only the given entry, so setting null unchecks all
        /// of them.
        /// </summary>
        public RelatedItemModel CurrentSingleSourceRelatedTable
        {
            get
            {
                return SourceTablesAndViews.FirstOrDefault(x => x.IsChecked);
            }
            set
            {
                foreach (var t in SourceTablesAndViews)
                {
                    t.IsChecked = t == value;
                }
            }
        }


        public ObservableCollection<FlatItemModel> FlatItems { get; private set; } = new ObservableCollection<FlatItemModel>();
        /// <summary>
        /// Source tables come first, then source views, each in structure order; only the table
        /// entries carry a Table.
        /// </summary>
        public ObservableCollection<RelatedItemModel> SourceTablesAndViews { get; private set; } = new ObservableCollection<RelatedItemModel>();
        public ObservableCollection<RelatedItemModel> TargetRelatedTables { get; private set; } = new ObservableCollection<RelatedItemModel>();
        public SimpleDatabaseChooseModel SourceDb { get; set; } = new SimpleDatabaseChooseModel();
        public SimpleDatabaseChooseModel TargetDb { get; set; } = new SimpleDatabaseChooseModel();

        /// <summary>
        /// Counts nested bulk updates; while it is above zero, ChangedFlatState and
        /// ChangedRelatedState return at once, and the code that raised it calls them once after
        /// lowering it.
        /// </summary>
        int _stateChangedLock;
        private bool _isFlatSynchronization = true;
        private bool _saveToStoredProcedure = true;
        private RunScriptMode _runScriptOn = RunScriptMode.Target;
        private bool _isSingleSourceRelatedTable = true;

        public string StoredProcedureName { get; set; } = "Synchronize_" + new Random().Next(9999) + 1;

        public DataSynchronizationWizardModel()
        {
            CheckAllFlatCommand = new RelayCommand(p =>
            {
                SetFlatChecked(x => true);
            });
            CheckAllWithKeyFlatCommand = new RelayCommand(p =>
            {
                SetFlatChecked(x => x.IsKey && x.IsSource);
            });
            CheckAllWithSourceFlatCommand = new RelayCommand(p =>
            {
                SetFlatChecked(x => x.IsSource);
            });
            UncheckAllFlatCommand = new RelayCommand(p =>
            {
                SetFlatChecked(x => false);
            });

            // HandleLoadStructure filters these notices by the two chosen databases, while
            // analysis-state notices only refresh IsLoadingStructure.
            Messenger.Default.Register<DatabaseStructureLoaded>(this, HandleLoadStructure);
            Messenger.Default.Register<DatabaseAnalysisStateChanged>(this, HandleAnalysisStateChanged);
        }

        private void HandleAnalysisStateChanged(DatabaseAnalysisStateChanged obj)
        {
            NotifyChanged("IsLoadingStructure");
        }

        /// <summary>
        /// Applies the predicate to every flat item while the counter is raised, then validates
        /// once; the finally block lowers the counter even if a setter throws, and in that case the
        /// validation is skipped.
        /// </summary>
        private void SetFlatChecked(Func<FlatItemModel, bool> checkedFunc)
        {
            try
            {
                _stateChangedLock++;
                foreach (var f in FlatItems)
                {
                    f.IsChecked = checkedFunc(f);
                }
            }
            finally
            {
                _stateChangedLock--;
            }
            ChangedFlatState();
        }

        /// <summary>
        /// Groups the columns joined by single-column foreign keys between checked tables into
        /// shared keys, rebuilt on every read. For each such key the first column of fk.Columns and
        /// of fk.RefColumns form a pair, which joins the first existing key that shares any column
        /// or else starts a new key. Example: pairs {a, b}, {b, c}, {d, e} in that order give two
        /// keys, one holding a, b and c and one holding d and e.
        /// </summary>
        public List<SourceKeyModel> SourceKeys
        {
            get
            {
                // tables is a deferred query, so the Contains check below re-evaluates it against
                // the current check states.
                var tables = SourceTablesAndViews.Where(x => x.IsChecked && x.Table != null).Select(x => x.Table);

                List<SourceKeyModel> ret = new List<SourceKeyModel>();

                foreach (var t in tables)
                {
                    foreach (var fk in t.ForeignKeys)
                    {
                        // Multi-column keys, and keys that point at an unchecked table, are
                        // skipped.
                        if (tables.Contains(fk.RefTable) && fk.Columns.Count == 1)
                        {
                            List<ColumnInfo> cols = new List<ColumnInfo>();
                            cols.Add(fk.Columns[0].RefColumn);
                            cols.Add(fk.RefColumns[0].RefColumn);
                            bool added = false;
                            // Only the first matching key receives the pair, so two keys that
                            // already exist are never merged with each other.
                            foreach (var key in ret)
                            {
                                if (key.Columns.Intersect(cols).Any())
                                {
                                    foreach (var c in cols)
                                    {
                                        key.Columns.Add(c);
                                    }
                                    added = true;
                                    break;
                                }
                            }
                            if (!added)
                            {
                                var newKey = new SourceKeyModel();
                                foreach (var c in cols)
                                {
                                    newKey.Columns.Add(c);
                                }
                                ret.Add(newKey);
                            }
                        }
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Records the checked target names before clearing, so a refresh keeps the user's checks.
        /// If either structure is not loaded yet, the list is left empty; FillRelatedItems instead
        /// returns before it clears anything.
        /// </summary>
        void FillFlatItems()
        {
            var oldMapped = FlatItems.Where(x => x.IsChecked).Select(x => x.Target).ToList();
            FlatItems.Clear();
            var sourceDb = DatabaseConnection.GetConnection(SourceDb.CurrentDatabase).Structure;
            var targetDb = DatabaseConnection.GetConnection(TargetDb.CurrentDatabase).Structure;
            if (sourceDb == null || targetDb == null)
            {
                return;
            }
            foreach (var t in targetDb.Tables)
            {
                // Looks up a similarly named source table; when none is found, Source stays null.
                TableInfo s = sourceDb.FindTableLike(t.Name);
                FlatItemModel model = new FlatItemModel
                {
                    Source = s?.FullName?.ToStructuredString(),
                    Target = t.FullName.ToStructuredString(),
                    Parent = this
                };
                model.IsChecked = oldMapped.Contains(model.Target);
                if (t.PrimaryKey != null)
                {
                    // KeyText joins the target primary key column names with ", ", giving for
                    // example "Id, Version"; a table without a primary key leaves it unset.
                    model.KeyText = t.PrimaryKey.Columns.Select(x => x.Name).CreateDelimitedText(", ");
                }
                FlatItems.Add(model);
            }

        }

        /// <summary>
        /// Rebuilds both related lists from the loaded structures and restores checks by the
        /// structured identifier string. Views are added without a Table, so SourceKeys and the
        /// column lookup in CreateSynchronization ignore them.
        /// </summary>
        void FillRelatedItems()
        {
            var sourceDb = DatabaseConnection.GetConnection(SourceDb.CurrentDatabase).Structure;
            var targetDb = DatabaseConnection.GetConnection(TargetDb.CurrentDatabase).Structure;
            if (sourceDb == null || targetDb == null)
            {
                return;
            }
            var oldSourceTables = SourceTablesAndViews.Where(x => x.IsChecked).Select(x => x.Name).ToList();
            SourceTablesAndViews.Clear();
            foreach (var t in sourceDb.Tables)
            {
                var t2 = t.FullName.ToStructuredIdentifier().ToString();
                SourceTablesAndViews.Add(new RelatedItemModel
                {
                    Name = t2,
                    IsChecked = oldSourceTables.Contains(t2),
                    Table = t,
                    Parent = this
                });
            }
            foreach (var t in sourceDb.Views)
            {
                var t2 = t.FullName.ToStructuredIdentifier().ToString();
                SourceTablesAndViews.Add(new RelatedItemModel
                {
                    Name = t2,
                    IsChecked = oldSourceTables.Contains(t2),
                    Parent = this
                });
            }

            var oldTargetTables = TargetRelatedTables.Where(x => x.IsChecked).Select(x => x.Name).ToList();
            TargetRelatedTables.Clear();
            foreach (var t in targetDb.Tables)
            {
                var t2 = t.FullName.ToStructuredIdentifier().ToString();
                TargetRelatedTables.Add(new RelatedItemModel
                {
                    Name = t2,
                    IsChecked = oldTargetTables.Contains(t2),
                    Table = t,
                    Parent = this
                });
            }
            // Restored checks can change which entry the single-choice getter returns.
            NotifyChanged("CurrentSingleSourceRelatedTable");

        }

        /// <summary>
        /// Both fills run while the counter is raised, so checks restored during the rebuild do not
        /// trigger validation for each item; the two states are then computed once for the new
        /// lists.
        /// </summary>
        public void FillItems()
        {
            _stateChangedLock++;
            try
            {
                FillFlatItems();
                FillRelatedItems();
            }
            finally
            {
                _stateChangedLock--;
            }
            ChangedFlatState();
            ChangedRelatedState();
        }

        void RemoveAllFlat()
        {
            FlatItems.Clear();
        }

        /// <summary>
        /// Returns false until both databases are chosen; after that it is true while either
        /// connection is still in its first full download or is not connected.
        /// </summary>
        public bool IsLoadingStructure
        {
            get
            {
                if (SourceDb?.CurrentDatabase == null)
                {
                    return false;
                }
                if (TargetDb?.CurrentDatabase == null)
                {
                    return false;
                }
                DatabaseConnection sdb = DatabaseConnection.GetConnection(SourceDb.CurrentDatabase);
                DatabaseConnection tdb = DatabaseConnection.GetConnection(TargetDb.CurrentDatabase);
                return sdb.AnalysisState == DatabaseAnalysisState.FirstFullDownload ||
                    sdb.AnalysisState == DatabaseAnalysisState.NotConnected ||
                    tdb.AnalysisState == DatabaseAnalysisState.FirstFullDownload ||
                    tdb.AnalysisState == DatabaseAnalysisState.NotConnected;
            }
        }

        /// <summary>
        /// Asks both chosen connections for a new analysis; HandleLoadStructure reacts when a
        /// structure arrives.
        /// </summary>
        public void CallLoadStructure()
        {
            DatabaseConnection.GetConnection(SourceDb.CurrentDatabase).RequestAnalysis(false);
            DatabaseConnection.GetConnection(TargetDb.CurrentDatabase).RequestAnalysis(false);
            NotifyChanged("IsLoadingStructure");
        }

        void HandleLoadStructure(DatabaseStructureLoaded msg)
        {
            // Notices about other databases are ignored.
            if (msg.ProjectItem == SourceDb.CurrentDatabase || msg.ProjectItem == TargetDb.CurrentDatabase)
            {
                NotifyChanged("IsLoadingStructure");
                // The lists are filled only while the flat list is empty, so a later reload of the
                // same databases does not rebuild lists the user has already edited.
                if (!FlatItems.Any())
                {
                    FillItems();
                }
            }
        }

        /// <summary>
        /// Builds a RelatedDataSyncViewModel from the wizard state and opens it in a new window.
        /// The source and target connections each get a flag that says whether the script runs on
        /// them, and RelatedConnection follows RunScriptOn; for Current, neither branch assigns it.
        /// When RelatedConnection differs from the current project database, the model is marked
        /// detached. Flat mode adds one mapping table per checked flat item, and related mode adds
        /// the checked target tables and configures the checked sources.
        /// </summary>
        public void CreateSynchronization()
        {
            var model = new RelatedDataSyncViewModel();
            var srcStep = model.Step.ChooseSource<DatabaseDataTransferTablespace>();
            srcStep.DatabaseModel.SetConnection(SourceDb.CurrentDatabase, RunScriptOn == RunScriptMode.Source);
            srcStep.IsAllViews = true;
            model.Step.TargetDatabaseModel.SetConnection(TargetDb.CurrentDatabase, RunScriptOn == RunScriptMode.Target);
            if (RunScriptOn == RunScriptMode.Source)
            {
                model.RelatedConnection = SourceDb.CurrentDatabase;
            }
            if (RunScriptOn == RunScriptMode.Target)
            {
                model.RelatedConnection = TargetDb.CurrentDatabase;
            }
            if (model.RelatedConnection != DatabaseConnection.CurrentItem)
            {
                model.DetachedFromDb = true;
            }
            if (SaveToStoredProcedure)
            {
                model.SaveMode = RdsSaveMode.StoredProcedure;
                model.Step.ProcedureName = StoredProcedureName;
            }
            if (IsFlatSynchronization)
            {
                foreach (var x in FlatItems.Where(x => x.IsChecked))
                {
                    // Each checked item becomes a mapping from its target name to its source name;
                    // the source may be null when no similar source table was found.
                    RdsMappingTable fl = new RdsMappingTable(model.Step);
                    fl.TargetFlatTable = x.Target;
                    fl.SourceTableName = x.Source;
                    model.Step.FlatTables.Add(fl);
                    fl.FillFromDatabase();
                }
                // Opens the editor on the flat mapping tab; related mode below opens the related one.
                model.Step.TabIndex = RelatedDataSyncStep.TAB_FLAT_MAPPING;
            }
            else
            {
                // Columns of the checked source tables only; views drop out because they have no
                // Table.
                var sourceCols = SourceTablesAndViews.Where(x => x.IsChecked && x.Table != null).Select(x => x.Table).ToList().SelectMany(x => x.Columns).ToList();
                // Read once here because the property recomputes the grouping on every access.
                var sourceKeys = SourceKeys;

                model.Step.RdsMappingModel.AddTables(TargetRelatedTables.Where(x => x.IsChecked).Select(x => new TableAppObject(x.Table)), null);
                List<RdsSourceTableModel> sources = model.Step.WantSourceModel();
                foreach (var selectedSourceTable in SourceTablesAndViews.Where(x => x.IsChecked))
                {
                    // Sources are matched by name; a checked entry with no matching source model
                    // is skipped.
                    RdsSourceTableModel s = sources.FirstOrDefault(x => x.Name == selectedSourceTable.Name);
                    if (s != null)
                    {
                        model.Step.SetTableDetail(s, x => x.IsChecked = true);
                        // With more than one source table, each column that belongs to a shared
                        // key takes that key's alias, so columns linked by a foreign key end up
                        // with one common alias; every other column gets a unique alias.
                        if (!IsSingleSourceRelatedTable)
                        {
                            foreach (var scol in s.Columns)
                            {
                                // The column is found by its name and by its owner table's
                                // identifier string matching scol.TableName.
                                var sCol = sourceCols.FirstOrDefault(x => x.Name == scol.Name && x.OwnerTable.FullName.ToStructuredIdentifier().ToString() == scol.TableName);
                                if (sCol != null)
                                {
                                    var sKey = sourceKeys.FirstOrDefault(x => x.Columns.Contains(sCol));
                                    if (sKey != null)
                                    {
                                        scol.Alias = sKey.KeyAlias;
                                        continue;
                                    }
                                }
                                scol.CreateUniqueAlias();
                            }
                        }


                    }

                }
                model.Step.TabIndex = RelatedDataSyncStep.TAB_RELATED_MAPPING;
            }
            model.Step.IsFlatSynchronization = IsFlatSynchronization;

            MainWindowModel.Instance.NewRelatedDataSyncWindow(null, model, false);
        }

        /// <summary>
        /// Sets the flat summary from the first check that fails, in this order: nothing is
        /// checked, a checked item has no source, a checked item has no key; otherwise it reports
        /// success. A checked item that lacks both source and key therefore reports the missing
        /// source. It does nothing while the update counter is raised.
        /// </summary>
        public void ChangedFlatState()
        {
            if (_stateChangedLock > 0)
            {
                return;
            }
            if (!FlatItems.Any(x => x.IsChecked))
            {
                IsFlatMappingOk = false;
                FlatMappingMessage = "There are no mapped tables, synchronization will be empty";
            }
            else if (FlatItems.Any(x => x.IsChecked && !x.IsSource))
            {
                IsFlatMappingOk = false;
                FlatMappingMessage = "Some of mapped tables have not source, you have to define source in synchronization editor after finishing wizard";
            }
            else if (FlatItems.Any(x => x.IsChecked && !x.IsKey))
            {
                IsFlatMappingOk = false;
                FlatMappingMessage = "Some of mapped tables have not key, you have to define key in synchronization editor after finishing wizard";
            }
            else
            {
                IsFlatMappingOk = true;
                FlatMappingMessage = "Mapping is defined correctly, synchronization will work without further configuration";
            }
            NotifyChanged("IsFlatMappingOk");
            NotifyChanged("FlatMappingMessage");
        }


        public bool IsFlatMappingOk { get; private set; }
        public string FlatMappingMessage { get; private set; }

        /// <summary>
        /// Only raises notifications, because SourceKeys and the single-choice selection are
        /// recomputed when they are read.
        /// </summary>
        public void ChangedRelatedState()
        {
            if (_stateChangedLock > 0)
            {
                return;
            }

            NotifyChanged("SourceKeys");
            NotifyChanged("CurrentSingleSourceRelatedTable");

        }


    }

}
