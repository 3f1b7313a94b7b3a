/*
 * Base for target tablespaces that write each mapping to a file; subclasses give the extension,
 * dialog filter and DbShell target. GetOutputFileName turns output names into paths, unless the
 * output method is not a fixed file. In that case every target writes to a temp file, which the
 * generated script keeps in the fileTarget variable. For ShowInWizard, the script's epilog sends
 * that file back through the registered IShowTextDocumentHandler, matched by an id kept per
 * instance, and its text is shown in the wizard. With several inputs and a format that allows it,
 * outputs can go into sections of one polymorphic file instead of separate files.
 */
using System;
using System.Linq;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.CommonDataLayer;
using System.IO;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;
using DbShell.Core;
using DbShell.Common;
using DbShell.Core.Utility;
using System.Windows.Threading;
using System.Windows;
using TeldaVan.Core.DbShellApi;

namespace TeldaVan.Core.Jobs
{
    public abstract class FileTargetTablespaceModel : DataTransferTablespaceModel, IShowTextDocumentHandler
    {
        public abstract String Extension { get; }
        public abstract String DialogFilter { get;}
                        
        [XmlSubElem]
        public DataFormatSettings DataFormat { get; private set; }


        protected FileTargetTablespaceModel(DataTransferStep dataTransfer) : base(dataTransfer)
        {
            // Defaults to the user's desktop folder.
            OutputFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            DataFormat = XmlTool.CloneUsingXml(DatabaseProject.Instance.DataFormatSettings);
            // Registers this object so that ShowTextDocument commands naming its target id can be
            // handed to ShowDocument.
            ShowTextDocument.RegisterHandler(this);
        }

        private string _outputFolder;
        [XmlElem]
        public string OutputFolder
        {
            get { return _outputFolder; }
            set
            {
                _outputFolder = value;
                NotifyChanged("OutputFolder");
                NotifyChanged("SingleOutputFile");
                DataTransfer.Modify();
            }
        }

        private bool _polymorphicMultiFile;
        private FileTargetOutputMethod _outputMethod;
        
        public FileTargetOutputMethod OutputMethod
        {
            get { return _outputMethod; }
            set {
                _outputMethod = value;
                NotifyChanged("OutputMethod");
                DataTransfer.NotifyChangedTarget();
            }
        }

        public override bool ShowTextOutputControl
        {
            get
            {
                return OutputMethod == FileTargetOutputMethod.ShowInWizard;
            }
        }

        /// <summary>
        /// A new value is generated for every instance and returned as the handler Target, which
        /// the epilog's ShowTextDocument command names.
        /// </summary>
        private string _fileTargetId = Guid.NewGuid().ToString();

        public string SingleOutputFile
        {
            get
            {
                // Falls back to "data" when no single output name is set; with folder "D:\out" and
                // extension "csv" this gives "D:\out\data.csv".
                return GetOutputFileName(DataTransfer.SingleOutputName ?? "data");
            }
            set
            {
                // Splits a browsed full path: the file name goes to the transfer step, and the
                // directory becomes OutputFolder, whose setter also marks the step modified.
                string dirname = Path.GetDirectoryName(value);
                String fname = Path.GetFileName(value);
                DataTransfer.SetBrowsedSingleOutputName(fname);
                OutputFolder = dirname;                
            }
        }


        public void ChangedOutput()
        {
            NotifyChanged("SingleOutputFile");
            NotifyChanged("ShortSummary");
        }

        public override void OnChangedSource()
        {
            base.OnChangedSource();
            NotifyChanged("IsPolymorphicOutput");
            NotifyChanged("IsSingleOutput");
            NotifyChanged("SingleOutputFile");
        }

        public bool IsSingleOutput
        {
            get { 
                // With polymorphic output, single output means all inputs share one file;
                // otherwise it follows whether the source has a single input.
                if (IsPolymorphicOutput)
                    return !PolymorphicMultiFile;
                return DataTransfer.Source.IsSingleInput;
            }
        }

        public bool UsePolymorphicSingleFile
        {
            get { return IsPolymorphicOutput && !PolymorphicMultiFile; }
        }

        public bool PolymorphicMultiFile
        {
            get { return _polymorphicMultiFile; }
            set {
                _polymorphicMultiFile = value;
                DataTransfer.NotifyChangedTarget();
                DataTransfer.Modify();
                NotifyChanged("PolymorphicMultiFile");
                NotifyChanged("IsSingleOutput");
            }
        }



        public String GetOutputFileName(string outputName)
        {
            // Every method other than FixedFile writes to the temp file variable declared in the
            // prolog, so the output name is ignored.
            if (OutputMethod != FileTargetOutputMethod.FixedFile)
                return "${fileTarget}";

            // Example: with folder "D:\out" and extension "csv", "orders" gives
            // "D:\out\orders.csv" while "orders.txt" keeps its own extension; with no folder, the
            // bare name is returned, with the extension added only when the name has no dot.
            if (String.IsNullOrEmpty(outputName))
                return "";
            if (String.IsNullOrEmpty(this.OutputFolder))
            {
                if (!outputName.Contains("."))
                    return outputName + "." + Extension;
                return outputName;
            }
            if (outputName.Contains("."))
                return Path.Combine(OutputFolder, outputName);

            return Path.Combine(OutputFolder, outputName + "." + Extension);
            
        }


        virtual public bool IsAvailablePolymorphicOutput
        {
            get { return false; }
        }

        public bool IsPolymorphicOutput
        {
            // Applies only when the subclass allows it and the source is not a single input.
            get { return IsAvailablePolymorphicOutput && !DataTransfer.Source.IsSingleInput; }
        }

        public override DataTransferTarget CreateTarget(DataTransferMapping mapping)
        {
            // The polymorphic single file uses section targets inside one file; every other case
            // gets one file per mapping.
            if (UsePolymorphicSingleFile)
                return new FileSectionTarget(mapping, this);
            return new FileDataTransferTarget(mapping, this);
        }

        public override ITabularDataTarget CreateDbShelTarget(DataTransferMapping map, JobErrorList errors, CopyTable copy)
        {
            if (String.IsNullOrEmpty(map.OutputName))
            {
                errors.Add(String.Format("Output name not defined for input {0}", map.InputName));
                return null;
            }
            return CreateDbShelTarget(GetOutputFileName(map.OutputName));
        }

        virtual public ITabularDataTarget CreateDbShelTarget(String fileName)
        {
            return null;
        }

        public override void GenerateDbShellProlog(Batch batch, string fileNameOverride = null)
        {
            base.GenerateDbShellProlog(batch, null);
            if (OutputMethod != FileTargetOutputMethod.FixedFile)
            {
                // Declares the fileTarget variable that GetOutputFileName returns for non-fixed
                // methods; it is added in the prolog so it exists before any target uses it.
                batch.Commands.Add(new TempFile() { Variable = "fileTarget" });
            }
        }

        public override void GenerateDbShellEpilog(Batch batch, string fileNameOverride = null)
        {

            base.GenerateDbShellEpilog(batch, null);
            if (OutputMethod == FileTargetOutputMethod.ShowInWizard)
            {
                // Asks the running script to show the temp file through the handler whose Target
                // equals _fileTargetId.
                batch.Commands.Add(new ShowTextDocument()
                    {
                        File = "${fileTarget}",
                        Target = _fileTargetId
                    });
            }
        }

        virtual public Object Settings
        {
            get
            {
                return null;
            }
        }

        void IShowTextDocumentHandler.ShowDocument(string file)
        {
            // The file is read on the calling thread; only the assignment to the bound document is
            // posted to the UI dispatcher at idle priority.
            string txt = File.ReadAllText(file);
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => {
                TextOutputDocument.Text = txt;                
            }));
        }

        string IShowTextDocumentHandler.Target
        {
            get { return _fileTargetId;  }
        }
    }
}
