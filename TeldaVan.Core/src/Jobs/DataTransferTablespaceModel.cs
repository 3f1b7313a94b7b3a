/*
 * Declares the base types the data transfer step builds on: a tablespace model for each side of
 * the transfer, and the source and target objects it creates for each mapping.
 * DataTransferTablespaceModel supplies empty or null defaults, which subclasses override, for
 * creating targets, sources and DbShell objects, for summaries and for prolog and epilog output.
 * It finds out whether it is the step's current Source or Target by comparing references, and it
 * routes its change signals to the matching step method. DataTransferItemBase turns a table
 * structure into the column names that mappings match against.
 */
using System.Threading.Tasks;

namespace TeldaVan.Core.Jobs
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Windows;
    using DbShell.Common;
    using DbShell.Driver.Common.Utility;
    using DbShell.Driver.Common.Structure;
    using ICSharpCode.AvalonEdit.Document;
    using System;
    using TeldaVan.Core.Utility;

    public abstract class DataTransferTablespaceModel : ViewModelBase
    {
        /// <summary>
        /// may be Dbase, Excel, Sqlite
        /// </summary>
        public abstract string TypeName { get; }

        private bool _importAllFiles;
        
        public DataTransferStep DataTransfer { get; private set; }
        public bool IsAnalysed { get; set; }
        public virtual bool SupportsNativeAllFiles => false;
        private bool _allowNativeAllFiles = true;

        protected DataTransferTablespaceModel(DataTransferStep dataTransfer)
        {
            DataTransfer = dataTransfer;
            TextOutputDocument = new TextDocument();
            TextOutputDocument.Text = "Pres \"Run!\" button to create output data";
        }

        [XmlElem]
        public bool ImportAllFiles
        {
            get => _importAllFiles;
            set
            {
                _importAllFiles = value;
                NotifyChanged("ImportAllFiles");
            }
        }


        [XmlElem]
        public bool AllowNativeAllFiles
        {
            get => _allowNativeAllFiles;
            set
            {
                _allowNativeAllFiles = value;
                NotifyChanged("AllowNativeAllFiles");
            }
        }

        /// <summary>
        /// Both checks compare the exact type, so for a class derived from DataTransferStep,
        /// ImportAllFiles is enabled only when native all-files is supported, and
        /// AllowNativeAllFiles is not enabled.
        /// </summary>
        public bool ImportAllFilesEnabled => SupportsNativeAllFiles || DataTransfer.GetType() == typeof(DataTransferStep);
        public bool AllowNativeAllFilesEnabled => SupportsNativeAllFiles && DataTransfer.GetType() == typeof(DataTransferStep); 


        /// <summary>
        /// The base lists are new and empty on each read, so IsSingleInput is false unless a
        /// subclass returns exactly one item; a null list also gives false.
        /// </summary>
        public virtual List<TablespaceItem> ExportedItems => new List<TablespaceItem>();
        public virtual List<TablespaceItem> ImportedItems => new List<TablespaceItem>();
        /// <summary>
        /// if true, does not need to pressent each individual mapping
        /// </summary>
        public bool IsSingleInput => ExportedItems?.Count == 1;
        public virtual object BatchMappingSettings => null;

        /// <summary>
        /// The base returns null from each create method here; subclasses supply the real objects.
        /// </summary>
        public virtual DataTransferTarget CreateTarget(DataTransferMapping mapping)
        {
            return null;
        }

        public virtual DataTransferSource CreateSource(DataTransferMapping mapping)
        {
            return null;
        }

        public virtual DataTransferSource CreateSource(string inputName)
        {
            return null;
        }

        public virtual string Summary => ToString();

        public virtual string ShortSummary => ToString();
        
        public virtual void SaveToXml(XmlElement xml)
        {
            // TypeName is written as the Type attribute before the properties; LoadFromXml here
            // does not read it back.
            xml.SetAttribute("Type", TypeName);
            XmlTool.SavePropertiesCore(this, xml);
        }

        public virtual void LoadFromXml(XmlElement xml)
        {
            XmlTool.LoadPropertiesCore(this, xml);
        }

        public async Task Analyse()
        {          
        }

        public virtual ITabularDataSource CreateDbShellSource(DataTransferMapping map, JobErrorList errors, string fileNameOverride = null)
        {
            return null;            
        }

        public virtual ITabularDataTarget CreateDbShelTarget(DataTransferMapping map, JobErrorList errors, DbShell.Core.CopyTable copy)
        {
            return null;
        }

        public virtual IRunnable CreateDbShelTargetCopy(ITabularDataSource source, DataTransferMapping map, JobErrorList errors)
        {
            return null;
        }

        public virtual string InfoText => ToString();

        public virtual string InfoHeader => ToString();

        
        public virtual bool IsAnalysingMapping => false;

        public virtual void GenerateDbShellProlog(DbShell.Core.Batch batch, string fileNameOverride = null)
        {
        }

        public virtual void GenerateDbShellEpilog(DbShell.Core.Batch batch, string fileNameOverride = null)
        {            
        }

        /// <summary>
        /// These are reference comparisons, so one model can be the current source, the current
        /// target, both or neither.
        /// </summary>
        public bool IsCurrentSource => DataTransfer.Source == this;

        public bool IsCurrentTarget => DataTransfer.Target == this;

        public virtual bool ShowTextOutputControl => false;

        public TextDocument TextOutputDocument { get; set; }

        
        /// <summary>
        /// Change signals reach the step only for the role or roles the model currently holds, and
        /// ShortSummary is signalled in every case.
        /// </summary>
        public virtual void NotifyChangedTablespace(bool commonSettings = false)
        {
            if (IsCurrentSource)
            {
                DataTransfer.NotifyChangedSource();
            }

            if (IsCurrentTarget)
            {
                DataTransfer.NotifyChangedTarget();
            }

            NotifyChanged("ShortSummary");
        }

        public virtual void OnChangedSource()
        {            
        }
    }

    /// <summary>
    /// Column-name view shared by sources and targets.
    /// </summary>
    public class DataTransferItemBase : ViewModelBase
    {
        public virtual TableInfo TableStructure
        {
            get
            {
                // The base gives a TableInfo built from null, not a null structure.
                return new TableInfo(null);
            }
        }

        /// <summary>
        /// Computed on each read: a null structure yields an empty list, otherwise the names in
        /// structure order.
        /// </summary>
        public List<string> Columns
        {
            get
            {
                var structure = TableStructure;
                if (structure != null)
                {
                    return structure.Columns.Select(x => x.Name).ToList();
                }
                return new List<string>();
            }
        }
    }

    public class DataTransferTarget : DataTransferItemBase
    {
        protected readonly DataTransferMapping Mapping;

        protected string OutputName
        {
            get { return Mapping.OutputName; }
        }

        protected DataTransferTarget(DataTransferMapping mapping)
        {
            Mapping = mapping;
            // Registers with the default MvvmLight messenger on construction, so each target
            // receives every JobExecutionFinished message and filters them itself.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<TeldaVan.Core.Messages.JobExecutionFinished>(this, HandleJobFinished);
        }

        private void HandleJobFinished(TeldaVan.Core.Messages.JobExecutionFinished obj)
        {
            // Only messages for this step's own job refresh ActionText and ActionImage.
            if (obj.Model != Mapping.DataTransfer.Job)
            {
                return;
            }
            NotifyChanged("ActionText");
            NotifyChanged("ActionImage");
        }

        /// <summary>
        /// False by default, so mappings take their default columns from the source.
        /// </summary>
        public virtual bool IsFixedTarget => false;

        public virtual string ActionText
        {
            get { return null; }
        }

        public virtual string ActionImage
        {
            get
            {
                return null;
            }
        }

        public virtual void ChangedOutput()
        {            
        }
    }

    public abstract class DataTransferSource : DataTransferItemBase
    {
        private DataTransferMapping _mapping;

        /// <summary>
        /// An inputName given to the constructor wins; with null it falls back to the mapping's
        /// InputName, so null with a mapping named 'orders' gives 'orders'.
        /// </summary>
        public string InputName => _inputName ?? _mapping.InputName;
        public abstract bool TestExists();

        private string _inputName;
        protected DataTransferSource(DataTransferMapping mapping, string inputName)
        {
            _mapping = mapping;
            _inputName = inputName;
        }
    }
}
