/*
 * Base for source tablespaces that read data from a list of files; subclasses supply the format
 * through DialogFilter, CreateDbShellSource(string) and Settings. Files are added through a
 * multi-select open dialog, and each is wrapped in a FileSourceItem that analyses itself through
 * AnalyseInputFile. A name resolves either as a file name, which gives that file's first item, or
 * as "file/item". CreateDbShellSource turns a resolved item into a DbShell data source, and wraps
 * it in a directory source with a template variable when all files are imported. A change to
 * common settings resets every file so that each is analysed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TeldaVan.Core.Utility;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Core;
using DbShell.Common;
using System.IO;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Jobs
{
    public abstract class FileSourceTablespaceModel : DataTransferTablespaceModel 
    {
        public abstract String DialogFilter {get;}


        public ICommand AddCommand { get; private set; }

        [XmlCollection(typeof(FileSourceItem))]
        public ObservableCollection<FileSourceItem> Files { get;private set;  }

        
        [XmlSubElem]
        public DataFormatSettings DataFormat { get; private set; }
               

        public FileSourceTablespaceModel(DataTransferStep dataTransfer) : base(dataTransfer)
        {
            Files = new ObservableCollection<FileSourceItem>();
            // Adding files is disabled while ImportAllFiles is on.
            AddCommand = new RelayCommand(p => AddFile(), p => !ImportAllFiles);
            Files.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Files_CollectionChanged);

            // Takes an XML-based copy of the project's format settings, so edits on this
            // tablespace stay local to it.
            DataFormat = XmlTool.CloneUsingXml(DatabaseProject.Instance.DataFormatSettings);
            

        }

        public bool IsSingleFile { get { return Files.Count == 1; } }

        void Files_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            NotifyChangedTablespace(false);
            NotifyChanged("IsSingleFile");
            // ImportAllFiles applies only when there is exactly one file, so it is switched off
            // when the count becomes anything else, including zero.
            if (!IsSingleFile)
                ImportAllFiles = false;
        }

        void AddFile()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // "All files" is appended so the user can pick files that the subclass filter does not
            // list.
            dialog.Filter = DialogFilter+ "|All files|*.*";            
            dialog.Multiselect = true;
            if (dialog.ShowDialog()==true)
            {
                foreach (string fn in dialog.FileNames)
                {
                    Files.Add(new FileSourceItem(this) { FileName = fn });
                    // Called once for each added file, after that file is already in Files.
                    OnAddedFile();
                }

                DataTransfer.Modify();
            }
            // Runs even when the dialog is cancelled. With exactly one file, its name without the
            // extension becomes the predefined output name, so "C:\in\orders.csv" gives "orders";
            // with any other count the name is cleared.
            if (Files.Count == 1)
            {
                DataTransfer.SetPredefinedSingleOutputName(System.IO.Path.GetFileNameWithoutExtension(Files[0].FileName));
            }
            else
            {
                DataTransfer.SetPredefinedSingleOutputName(null);
            }
        }

        public virtual void OnAddedFile()
        {
            
        }

        public TablespaceItem FindItem(string name)
        {
            // Example: "sales.xlsx/Sheet1" finds the file "sales.xlsx" and then its item "Sheet1";
            // a name with no slash or with more than one slash is matched whole against the file
            // names.
            string[] componenents = name.Split('/');
            if (componenents.Length == 2)
            {                               
                FileSourceItem item1 = Files.FirstOrDefault(x => x.HasName(componenents[0]));
                if (item1 == null)
                    return null;
                return item1.FindExportedItem(componenents[1]);
            }
            FileSourceItem item = Files.FirstOrDefault(x => x.HasName(name));
            if (item == null)
                return null;
            return item.FirstExportedItem;
        }

        public override List<TablespaceItem> ExportedItems
        {
            get 
            {
                List<TablespaceItem> result = new List<TablespaceItem>();
                foreach (FileSourceItem item in Files) {
                    List<TablespaceItem> exItems = item.ExportedItems;
                    // A file still loading returns null, which makes the whole result null from
                    // then on; failed files add nothing because they return an empty list.
                    if (exItems == null)
                        result = null;
                    if (result != null)
                        result.AddRange(exItems);
                }
                return result;
            }
        }


        public override ITabularDataSource CreateDbShellSource(DataTransferMapping map, JobErrorList errors, string fileNameOverride = null)
        {
            TablespaceItem titem = FindItem(map.InputName);
            // Fails when the input name matches no file or the file's analysis has not produced
            // the item yet.
            if (titem == null)
            {
                errors.Add(String.Format("DBSH-00174 Input file {0} deosn't exist", map.InputName));
                return null;
            }

            return CreateDbShellSource(titem, fileNameOverride);
        }
 

        public virtual ITabularDataSource CreateDbShellSource(TablespaceItem item, string fileNameOverride = null)
        {

            // With ImportAllFiles and no override, a template source is built for the
            // ${RepFileSourceName} placeholder and wrapped in a directory source that names that
            // variable, with the item's file as the primary file; an override reads only that
            // file.
            if (ImportAllFiles && fileNameOverride==null) {
                ITabularDataSource itemSource = CreateDbShellSource("${RepFileSourceName}");
                return new DirectoryTabularDataSource() { SourceTemplate = itemSource, PropertyName = "RepFileSourceName", PrimaryFile = item.SourceItem.FileName };
            }
            else
                return CreateDbShellSource(fileNameOverride ?? item.SourceItem.FileName);
        }

        public override DataTransferSource CreateSource(DataTransferMapping mapping)
        {
            return new FileSourceModel(mapping, null, this);
        }

        public override DataTransferSource CreateSource(String inputName)
        {
            return new FileSourceModel(null, inputName, this);
        }

        /// <summary>
        /// The base returns null; subclasses supply the format-specific source, which
        /// AnalyseInputFile and the overloads above rely on.
        /// </summary>
        virtual public ITabularDataSource CreateDbShellSource(string fileName)
        {
            return null;
        }

        virtual public object Settings
        {
            get
            {
                return null;
            }
        }

        public override void NotifyChangedTablespace(bool commonSettings)
        {
            base.NotifyChangedTablespace(commonSettings);
            // Only a change to common settings discards every file's analysis; FileSourceItem and
            // collection changes pass false.
            if (commonSettings) {
                foreach (FileSourceItem f in Files) {
                    f.Reset();
                }
            }
        }

        /// <summary>
        /// Runs on a worker task started by FileSourceItem. The default gives a single item named
        /// after the file, with its structure read from the data source's row format; any exception
        /// reaches the caller and becomes the file's error message.
        /// </summary>
        public virtual List<TablespaceItem> AnalyseInputFile(FileSourceItem item)
        {
            ITabularDataSource ds = CreateDbShellSource(item.FileName);

            return new List<TablespaceItem>()
            {
                new TablespaceItem(DataTransfer)
                {
                    Name = item.Name,
                    SimpleName = item.SimpleName,
                    Image = "/Images/filesmall.png",
                    SourceItem = item,
                    Structure = ds.GetRowFormat(TeldaVanScripting.CreateShellContext())
                }                    
            };
        }

        public override bool IsAnalysingMapping
        {
            // True while any file shows its wait message, which is set during analysis.
            get { return Files.Any(x => x.WaitMessageVisible); }
        }
        
    }
}
