/*
 * Holds one data-transfer job step: a source and a target tablespace picked from fixed candidate
 * lists, a dictionary of per-item mappings between them, and a wizard tab position. GetMappings
 * builds mappings lazily from the source's exported items and keeps them across calls.
 * GenerateDbShell turns source, target and checked mappings into a DbShell Batch, either directly
 * or inside a ForEach over files matching the first file's extension. GenerateSummary runs that
 * generation only to collect errors. Changing Source, Target or the tab raises change
 * notifications and makes existing mappings recreate their source or target side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DbShell.Common;
using DbShell.Core;
using System.Windows.Input;
using DbShell.Driver.Common.Utility;
using System.IO;
using DbShell.Driver.Common.Structure;
using DbShell.RelatedDataSync;
using ICSharpCode.AvalonEdit.Document;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Jobs
{
    public class DataTransferStep : JobStep
    {
        private DataTransferTablespaceModel _source;

        public List<DataTransferTablespaceModel> SourceTypes { get; private set; }
        public List<DataTransferTablespaceModel> TargetTypes { get; private set; }

        /// <summary>
        /// Source and Target start as the first entry of each list, the CSV tablespaces. The Excel
        /// entries exist only when licensing grants "excel", so list positions shift; the lookups
        /// in this class go by type or TypeName, not by index. _mappings and _tabsToBeDefined are
        /// field initializers, which run before this body, so the setters and commands below can
        /// already use them.
        /// </summary>
        public DataTransferStep(JobViewModel job) : base(job)
        {
            SourceTypes = new List<DataTransferTablespaceModel>();
            SourceTypes.Add(new CsvFileSourceTablespace(this));
            if (Project.Licensing.HasFeature("excel"))
                SourceTypes.Add(new ExcelSourceTablespace(this));
            // The same tablespace class serves both lists; the bool argument tells whether the
            // instance is the target side.
            SourceTypes.Add(new DatabaseDataTransferTablespace(this, false));
            SourceTypes.Add(new DbfFileSourceTablespace(this));
            SourceTypes.Add(new XmlSourceTablespace(this));
            SourceTypes.Add(new ShpSourceTablespace(this));
            SourceTypes.Add(new LocalDbTablespace(this, false));
            SourceTypes.Add(new LocalStorageTablespace(this, false));
            SourceTypes.Add(new DbShellTablespaceModel(this, false));
            
            TargetTypes = new List<DataTransferTablespaceModel>();
            TargetTypes.Add(new CsvFileTargetTablespace(this));
            if (Project.Licensing.HasFeature("excel"))
                TargetTypes.Add(new ExcelTargetTablespace(this));
            TargetTypes.Add(new DatabaseDataTransferTablespace(this, true));
            TargetTypes.Add(new DbfFileTargetTablespace(this));
            TargetTypes.Add(new QuickExportTablespace(this));
            TargetTypes.Add(new LocalDbTablespace(this, true));
            TargetTypes.Add(new LocalStorageTablespace(this, true));
            TargetTypes.Add(new DbShellTablespaceModel(this, true));
            
            this.Source = SourceTypes.FirstOrDefault();
            this.Target = TargetTypes.FirstOrDefault();
            
            // Navigation walks _tabsToBeDefined rather than raw tab numbers, so tabs removed by
            // MarkDefinedSource or MarkDefinedTarget are skipped. Example: after MarkDefinedSource
            // the list is {1,2,3}; on tab 1 the relative index is 0, so Prev is disabled.
            PrevTabCommand = new RelayCommand((p) =>
            {
                TabRelativeIndex--;
            }, (p) => TabRelativeIndex > 0);
            // IndexOf gives -1 when the current tab is no longer in the list, which disables Next
            // as well.
            NextTabCommand = new RelayCommand((p) =>
            {
                TabRelativeIndex++;
            }, (p) => TabRelativeIndex >= 0 && TabRelativeIndex < _tabsToBeDefined.Count - 1);
        }

        /// <summary>
        /// Opens a fresh job holding only this step, with the step list hidden. stepFunc can
        /// preconfigure the step, for example through ChooseSource or MarkDefinedSource; if it
        /// returns false the job is dropped and no window opens.
        /// </summary>
        public static void ShowImportExport(Func<DataTransferStep,bool> stepFunc)
        {
            var job = new JobViewModel();
            var import = new DataTransferStep(job);
            job.Steps.Add(import);
            job.CurrentStep  = import;
            job.StepListVisible = false;
            var res = stepFunc(import);
            if (!res)
                return ;
            MainWindowModel.Instance.NewJobWindow(job);
        }

        public bool ShowTextOutputControl { get
        {
            return Target.ShowTextOutputControl;
        }}
        public TextDocument TextOutputDocument  { get
        {
            return Target.TextOutputDocument;
        }  }

        public ICommand PrevTabCommand { get; private set; }
        public ICommand NextTabCommand { get; private set; }

        /// <summary>
        /// Tabs still reachable by Prev/Next, in order. The Mark methods remove entries and nothing
        /// in this class adds them back.
        /// </summary>
        private List<int> _tabsToBeDefined = new List<int> { TAB_SOURCE, TAB_TARGET, TAB_MAPPING, TAB_SUMMARY };

        /// <summary>
        /// The setter indexes the list directly, so value must lie in its range; the commands'
        /// can-execute checks keep it there.
        /// </summary>
        private int TabRelativeIndex
        {
            get { return _tabsToBeDefined.IndexOf(this.TabIndex); }
            set { this.TabIndex = this._tabsToBeDefined[value]; }
        }

        /// <summary>
        /// Example: with the full list, removing TAB_SOURCE moves the wizard to TAB_TARGET; calling
        /// both Mark methods leaves {2,3} and lands on TAB_MAPPING.
        /// </summary>
        public void MarkDefinedSource()
        {
            _tabsToBeDefined.Remove(TAB_SOURCE);
            this.TabIndex = _tabsToBeDefined.First();
        }

        public void MarkDefinedTarget()
        {
            _tabsToBeDefined.Remove(TAB_TARGET);
            this.TabIndex = _tabsToBeDefined.First();
        }



        public bool IsPredefinedSource { get; set; }
        public bool IsPredefinedTarget { get; set; }

        /// <summary>
        /// Tab number that makes the TabIndex setter call GenerateSummary; virtual so a subclass
        /// can move the summary to another tab.
        /// </summary>
        protected virtual int TabSummaryIndex
        {
            get { return TAB_SUMMARY; }
        }

        private int _tabIndex;
        public const int TAB_SOURCE = 0;
        public const int TAB_TARGET = 1;
        public const int TAB_MAPPING = 2;
        public const int TAB_SUMMARY = 3;



        /// <summary>
        /// The summary is rebuilt before the change is announced, so status values are current when
        /// the tab shows. Mapping lists are re-announced on every change because DetailedMappings
        /// and SimpleMappings are empty except on TAB_MAPPING.
        /// </summary>
        public int TabIndex
        { 
            get { return _tabIndex; }
            set
            {
                _tabIndex = value;
                if (value == TabSummaryIndex)
                    GenerateSummary();
                NotifyChanged("TabIndex");
                NotifyChangedMappings();
                NotifyChanged("IsAnalysingMapping");
            }
        }

        void NotifyChangedMappings()
        {
            NotifyChanged("SimpleMappings");
            NotifyChanged("DetailedMappings");
        }

        /// <summary>
        /// Generates the full batch without usage stats and discards it; only the error list
        /// matters. Any error marks the step incorrect and opens the job's error log.
        /// </summary>
        private void GenerateSummary()
        {
            this.SourceSummary = Source.Summary;
            this.TargetSummary = Target.Summary;
            var errors = new JobErrorList();
            GenerateDbShell(errors, false);
            if (errors.Any())
            {
                this.StatusText = "See messages tab for error";
                this.StatusImage = "/Images/errorsmall.png";
                this.StepIsCorrect = false;
                Job.ShowErrorLog(errors);
            }

            else
            {
                this.StatusText = "Data transfer is defined correctly";
                this.StatusImage = "/Images/oksmall.png";
                this.StepIsCorrect = true;
            }
        }

        private string _sourceSummary;
        private string _targetSummary;
        private string _statusText;
        private string _statusImage;

        private bool _stepIsCorrect;

        /// <summary>
        /// Written only by GenerateSummary, so GetStepIsCorrect reflects the last visit to the
        /// summary tab and is false before that.
        /// </summary>
        public bool StepIsCorrect
        {
            get { return _stepIsCorrect; }
            set
            {
                _stepIsCorrect = value;
                NotifyChanged("StepIsCorrect");
            }
        }

        public override bool GetStepIsCorrect()
        {
            return StepIsCorrect;
        }

        public string SourceSummary
        {
            get { return _sourceSummary; }
            set
            {
                _sourceSummary = value;
                NotifyChanged("SourceSummary");
            }
        }

        public string TargetSummary
        {
            get { return _targetSummary; }
            set
            {
                _targetSummary = value;
                NotifyChanged("TargetSummary");
            }
        }
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                NotifyChanged("StatusText");
            }
        }
        public string StatusImage
        {
            get { return _statusImage; }
            set
            {
                _statusImage = value;
                NotifyChanged("StatusImage");
            }
        }


        private DataTransferTablespaceModel _target;
        /// <summary>
        /// Replacing the target makes every stored mapping rebuild its target side against the new
        /// tablespace; the mappings dictionary itself is not cleared.
        /// </summary>
        public DataTransferTablespaceModel Target
        {
            get { return _target; }
            set
            {
                _target = value;
                NotifyChanged("Target");
                foreach (var mapping in _mappings.Values)
                {
                    mapping.RecreateTarget();
                }
                Modify();
            }
        }
        public DataTransferTablespaceModel Source
        {
            get { return _source; }
            set
            {
                _source = value;
                NotifyChanged("Source");
                foreach (var mapping in _mappings.Values)
                {
                    mapping.RecreateSource();
                }
                Modify();
            }
        }

        /// <summary>
        /// Goes through the Source setter, so stored mappings recreate their source side, and
        /// returns the chosen entry typed as T for the caller to configure.
        /// </summary>
        public T ChooseSource<T>() where T : DataTransferTablespaceModel
        {
            Source = (DataTransferTablespaceModel)(object)SourceTypes.FirstWithType<T>();
            return (T)Source;
        }

        public T ChooseTarget<T>() where T : DataTransferTablespaceModel
        {
            Target = (DataTransferTablespaceModel)(object)TargetTypes.FirstWithType<T>();
            return (T)Target;
        }

        /// <summary>
        /// Loops over every file in the first mapped file's directory with the same extension,
        /// repeating the source prolog, the copies and the source epilog per file;
        /// "${RepFileSourceName}" is passed as file name so each pass uses the loop variable set by
        /// the ForEach. Called only when Source is a FileSourceTablespaceModel, which the cast
        /// relies on. Adds nothing when there are no mappings or the first mapping's file is not
        /// found.
        /// </summary>
        void GenerateDbShellForeEach(JobErrorList errors, Batch res)
        {

            var src = (FileSourceTablespaceModel)Source;
            if (!_mappings.Any())
                return ;
            var firstMapping = _mappings.First().Value;
            var firstFile = src.FindItem(firstMapping.InputName);
            if (firstFile == null)
                return ;
            // Example: a first file dir\a.csv gives the filter dir\*.csv.
            var wildCardPath = Path.Combine(Path.GetDirectoryName(firstFile.SourceItem.FileName), "*" + Path.GetExtension(firstFile.SourceItem.FileName));
            // foreach with full file system FilesProvider
            var fe = new ForEach();
            fe.Source = new FilesProvider {
                Filter = wildCardPath
            };
            fe.Property = "RepFileSourceName";

            var cmd = new Batch();
            Source.GenerateDbShellProlog(cmd, "${RepFileSourceName}");

            // Same per-mapping rules as GenerateDbShell: unchecked, sourceless or non-existing
            // mappings are skipped.
            foreach (var mapkey in _mappings.Keys.Sorted())
            {
                var mapping = _mappings[mapkey];
                if (!mapping.IsChecked || mapping.Source == null)
                    continue;
                if (!mapping.Source.TestExists())
                    continue;
                var dbshSource = Source.CreateDbShellSource(mapping, errors, "${RepFileSourceName}");
                var repl = Target.CreateDbShelTargetCopy(dbshSource, mapping, errors);
                if (repl == null)
                {
                    var dbshCommand = new CopyTable();
                    dbshCommand.Source = dbshSource;
                    dbshCommand.Target = Target.CreateDbShelTarget(mapping, errors, dbshCommand);
                    if (IsDetailedMapping)
                        dbshCommand.ColumnMap = mapping.CreateColummnMap();
                    repl = dbshCommand;
                }
                cmd.Commands.Add(repl);
            }
            Source.GenerateDbShellEpilog(cmd, "${RepFileSourceName}");
            
            // Only the inner commands move into the ForEach, so the loop body carries no extra
            // Batch level.
            fe.Commands.AddRange(cmd.Commands);

            res.Commands.Add(fe);
        }
        
        /// <summary>
        /// The ForEach path is taken only when a file source imports all files and cannot, or may
        /// not, do so natively. There the target prolog and epilog wrap the whole loop while the
        /// source ones repeat inside it; otherwise one command per mapping is emitted directly
        /// between both prologs and epilogs.
        /// </summary>
        public override IRunnable GenerateDbShell(JobErrorList errors, bool generateUsageStats)
        {
            // loop data over file systems
            var res = new Batch();
            bool generatedForEach = false;
            if (Source.ImportAllFiles && Source is FileSourceTablespaceModel)
            {
                if (!Source.SupportsNativeAllFiles || !Source.AllowNativeAllFiles)
                {
                    Target.GenerateDbShellProlog(res);
                    GetMappings();
                    GenerateDbShellForeEach(errors, res);
                    Target.GenerateDbShellEpilog(res);
                    generatedForEach = true;
                }
            }

            if (!generatedForEach)
            {
                // Prologs open source then target and epilogs close target then source, so the two
                // are nested.
                Source.GenerateDbShellProlog(res);
                Target.GenerateDbShellProlog(res);
                // Called for its side effect of creating mappings for new source items before
                // _mappings is iterated.
                GetMappings();
                foreach (var mapkey in _mappings.Keys.Sorted())
                {
                    var mapping = _mappings[mapkey];
                    if (!mapping.IsChecked || mapping.Source == null)
                        continue;
                    if (!mapping.Source.TestExists())
                        continue;
                    var dbshSource = Source.CreateDbShellSource(mapping, errors);
                    // A target may supply its own command for a mapping, as ExcelTargetTablespace
                    // does; only on null is a generic CopyTable built, with an explicit column map
                    // only in detailed mode.
                    var repl = Target.CreateDbShelTargetCopy(dbshSource, mapping, errors);
                    if (repl == null)
                    {
                        var dbshCommand = new CopyTable();
                        dbshCommand.Source = dbshSource;
                        dbshCommand.Target = Target.CreateDbShelTarget(mapping, errors, dbshCommand);
                        if (IsDetailedMapping)
                            dbshCommand.ColumnMap = mapping.CreateColummnMap();
                        repl = dbshCommand;
                    }
                    res.Commands.Add(repl);
                }
                Target.GenerateDbShellEpilog(res);
                Source.GenerateDbShellEpilog(res); 
            }

            // MappingCount counts every stored mapping, including unchecked ones and ones for
            // items the source no longer exports.
            if (generateUsageStats)
                UsageStats.Add("DataTransferStep")
                    .Set("Source", Source?.GetType()?.Name)
                    .Set("Target", Target?.GetType()?.Name)
                    .Set("MappingCount", _mappings.Keys.Count)
                    .Set("IsDetailedMapping", IsDetailedMapping);
            return res;
        }

        public override string GetDefaultName()
        {
            return "Data transfer";
        }

        public bool IsAnalysingMapping { get { return Source.IsAnalysingMapping; } }



        private string _predefinedSingleOutputName;
        private string _browsedSingleOutputName; 

        /// <summary>
        /// A browsed name wins over the predefined one; null when neither is set.
        /// </summary>
        public string SingleOutputName
        {
            get
            {
                return _browsedSingleOutputName ?? _predefinedSingleOutputName;  
            }
            
        }

        void ChangedSingleOutputName()
        {
            NotifyChanged("SingleOutputName");
            Target.NotifyChanged("SingleOutputFile");
        }

        public void SetPredefinedSingleOutputName(string name)
        {
            _predefinedSingleOutputName = name;

            ChangedSingleOutputName();  
        }

        /// <summary>
        /// When the last GetMappings call found exactly one item, the existing mapping also takes
        /// the browsed name; new mappings pick it up through SingleOutputName.
        /// </summary>
        public void SetBrowsedSingleOutputName(string name)
        {
            if (_singleMapping != null)
            {
                _singleMapping.SetOutputName(name);
            }

            _browsedSingleOutputName = name;

            ChangedSingleOutputName();
        }

        /// <summary>
        /// Set by GetMappings to the only mapping when the source exports exactly one item,
        /// otherwise null.
        /// </summary>
        internal DataTransferMapping _singleMapping = null;

        /// <summary>
        /// Keyed by source item Name. GetMappings and LoadFromXml add entries and nothing here
        /// removes them, so they outlive source changes and all are written by SaveToXml.
        /// </summary>
        private Dictionary<string, DataTransferMapping> _mappings = new Dictionary<string, DataTransferMapping>();

        private bool _isDetailedMapping;
        public bool IsDetailedMapping
        {
            get { return _isDetailedMapping; }
            set
            {
                _isDetailedMapping = value;
                NotifyChanged("IsDetailedMapping");
                NotifyChangedMappings();
            }
        }

        /// <summary>
        /// Returns one mapping per exported item in the source's order, reusing stored ones. A new
        /// mapping's output name is the target's only imported item when there is exactly one, else
        /// SingleOutputName when the source has one item, else the item's SimpleName. Example:
        /// sources A,B with target items [T] both map to T; source [A] with no target items uses
        /// SingleOutputName, or A's SimpleName if that is null.
        /// </summary>
        List<DataTransferMapping> GetMappings()
        {
            _singleMapping = null;


            List<TablespaceItem> srcItems = Source.ExportedItems;
            if (srcItems == null)
                return new List<DataTransferMapping>();
            var items = new List<DataTransferMapping>();
            List<TablespaceItem> dstItems = this.Target.ImportedItems;
            string placeholderTableName = null;
            if (dstItems.Count == 1)
                placeholderTableName = dstItems.Single().Name;
            foreach (var item in srcItems)
            {
                if (!_mappings.ContainsKey(item.Name))
                {
                    string outname = placeholderTableName;
                    if (srcItems.Count == 1 && placeholderTableName == null)
                        outname = this.SingleOutputName;
                    if (outname == null)
                        outname = item.SimpleName;
                    _mappings[item.Name] = new DataTransferMapping(this, item.Name,
                        srcItems.Count == 1, 
                        outname, null)
                    {
                        InputImage = item.Image
                    };
                } 
                var res = _mappings[item.Name];
                items.Add(res);
            }

            if (items.Count == 1)
                _singleMapping = items[0];
            
            return items;
        }

        /// <summary>
        /// On the mapping tab at most one of DetailedMappings and SimpleMappings has content,
        /// chosen by IsDetailedMapping.
        /// </summary>
        public List<DataTransferMapping> DetailedMappings
        {
            get
            {
                if (TabIndex != TAB_MAPPING || !IsDetailedMapping)
                    return new List<DataTransferMapping>();
                return GetMappings();
            }
        }


        public List<DataTransferMapping> SimpleMappings
        {
            get
            {
                if (TabIndex != TAB_MAPPING || IsDetailedMapping)
                    return new List<DataTransferMapping>();
                return GetMappings();
            }
        }

        /// <summary>
        /// Shared by both change notifications: every stored mapping rebuilds both sides before the
        /// lists and IsAnalysingMapping are re-announced.
        /// </summary>
        void NotifyChangedCore()
        {
            foreach (var mapping in _mappings.Values)
            {
                mapping.RecreateSource();
                mapping.RecreateTarget();
            }

            NotifyChangedMappings();
            NotifyChanged("IsAnalysingMapping");

        }

        public virtual void NotifyChangedSource()
        {
            NotifyChangedCore();
            Target.OnChangedSource();
        }

        public virtual void NotifyChangedTarget()
        {
            NotifyChangedCore();
            NotifyChanged("ShowTextOutputControl");
            NotifyChanged("TextOutputDocument");
        }

        /// <summary>
        /// Subclasses can switch these off to keep the source or target out of saved XML;
        /// LoadFromXml honours the same flags.
        /// </summary>
        public virtual bool SerializeSource { get { return true; } }
        public virtual bool SerializeTarget { get { return true; } }

        public override void SaveToXml(XmlElement xml)
        {
            base.SaveToXml(xml);
            if (SerializeSource)
                Source.SaveToXml(xml.AddChild("Source"));
            if (SerializeTarget)
                Target.SaveToXml(xml.AddChild("Target"));
            foreach (var pair in _mappings)
            {
                var ce = xml.AddChild("Mapping");
                pair.Value.SaveToXml(ce);
            }

        }
        /// <summary>
        /// Source and Target are restored before mappings; each Mapping element then replaces any
        /// stored mapping with the same InputName.
        /// </summary>
        public override void LoadFromXml(XmlElement xml)
        {
            base.LoadFromXml(xml);
            if (SerializeSource)
                this.Source = LoadTablespace(xml.FindElement("Source"), SourceTypes);
            if (SerializeTarget)
                this.Target = LoadTablespace(xml.FindElement("Target"), TargetTypes);
            foreach (XmlElement mappingElement in xml.SelectNodes("Mapping"))
            {
                var inputName = mappingElement.FindElement("InputName").InnerText;
                var item = new DataTransferMapping(this, inputName, false, null, mappingElement);
                _mappings[inputName] = item;
            }
        }

        

        /// <summary>
        /// Picks the candidate whose TypeName matches the Type attribute and lets it load its
        /// settings. A missing element or unknown type returns the first candidate without loading
        /// anything.
        /// </summary>
        DataTransferTablespaceModel LoadTablespace(XmlElement xml, List<DataTransferTablespaceModel> list)
        {
            if (xml == null) 
                return list.FirstOrDefault();
            var type = xml.GetAttribute("Type");
            var res = list.FirstOrDefault(x => x.TypeName == type);
            if (res == null)
                return list.FirstOrDefault();
            res.LoadFromXml(xml);
            return res;
        }

        public override string TypeName
        {
            get { return "DataTransfer"; }
        }
        public override string StepImage
        {
            get
            {
                return "/Images/data_transfer_small.png";
            }
        }

    }



}
