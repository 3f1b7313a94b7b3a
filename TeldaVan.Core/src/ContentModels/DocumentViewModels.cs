/*
 * Two document kinds. The abstract text-file document edits text backed by a file and, where one
 * matches, a project item; it tracks modification as a timestamp, writes periodic auto-save copies
 * to a separate file, and on app activation offers to reload when the file changed on disk. Saving
 * writes the file, records its write time, then AfterSave and Unmodify clear the modified state
 * and delete the auto-save copy; subclasses supply the editor text, extension, dialog filter and
 * project item type. The portable-view document shows a portable view's result as table data,
 * keyed and serialized by the view's name.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.GridView;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;

namespace TeldaVan.Core.ContentModels
{
    public abstract partial class TextFileViewModel: ChangeSetDocumentViewModel
    {
        /// <summary>
        /// Guards OnAppActivate against re-entry while it is running, so at most one reload prompt
        /// is shown at a time.
        /// </summary>
        private  bool _processingActivateEvent;

        /// <summary>
        /// Built from the constructing thread's synchronization context, so Modify and Unmodify
        /// post their notifications to that thread; instances must be constructed on the UI thread.
        /// </summary>
        protected TaskFactory _uiFactory;
        protected Thread _mainThread;

        /// <summary>
        /// Write time of the file at the last load or save; OnAppActivate compares it with the file
        /// on disk.
        /// </summary>
        private DateTime? _lastFileWrite = null;
        private DateTime? _lastAutoSave = null;
        /// <summary>
        /// Time of the latest modification; null means unmodified, which is all IsModified checks.
        /// </summary>
        DateTime? _lastModified = null;
        /// <summary>
        /// Auto-save copy path, chosen on first auto-save and kept until DeleteAutoSave clears it.
        /// </summary>
        string _autoSaveFile = null;

        public ContentBasedProjectItem ProjectItem;

        public abstract string Extension { get; }
        public abstract string GeneratedPrefix { get; }
        public string GeneratedName { get; set; }

        /// <summary>
        /// Static, so numbering is shared by all instances and runs per extension.
        /// </summary>
        static Dictionary<string, int> _fileNameCounters = new Dictionary<string, int>();

        private string _fileName;

        [XmlElemAttribute()]
        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                // The ChangedFileName hook runs on every set, including setting the same value.
                ChangedFileName();
            }
        }

        private bool _isReadOnly;

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set { _isReadOnly = value; NotifyChanged("IsReadOnly"); }
        }

        public abstract void ReloadProjectItemsViewModel();


        public ICommand AddToFavoritesCommand { get; private set; }

        public TextFileViewModel()
        {
            AddToFavoritesCommand = new RelayCommand(p => AddToFavorites(), p => CreateAppObject() != null);
            _uiFactory = new TaskFactory(TaskScheduler.FromCurrentSynchronizationContext());
            _mainThread = Thread.CurrentThread;
        }

        public virtual AppObject CreateAppObject()
        {
            return null;
        }

        public virtual void Modify()
        {
            _lastModified = DateTime.Now;

            _uiFactory.StartNew(() =>
            {
                NotifyChanged("HeaderText");
                NotifyChanged("IsModified");
            });
        }

        public override bool IsModified
        {
            get { return _lastModified != null; }
        }

        public virtual void Unmodify()
        {
            _lastModified = null;

            _uiFactory.StartNew(() =>
            {
                NotifyChanged("HeaderText");
                NotifyChanged("IsModified");
            });

            // Once content is saved or discarded the auto-save copy is no longer needed.
            DeleteAutoSave();
        }

        protected void DeleteAutoSave()
        {
            if (_autoSaveFile != null)
            {
                File.Delete(_autoSaveFile);
                _lastAutoSave = null;
                _autoSaveFile = null;
            }
        }

        public override void AllowDiscardChanges()
        {
            base.AllowDiscardChanges();
            DeleteAutoSave();
        }

        public virtual bool AllowAutoSave
        {
            get { return false; }
        }


        public override void AutoSaveTimerTick()
        {
            base.AutoSaveTimerTick();
            if (_lastModified != null && AllowAutoSave)
            {
                // Saves on the first tick after a change, then again only after a change at or
                // after the last auto-save and a full interval; with a 5-minute interval, an
                // auto-save at 10:00 and a change at 10:02, the 10:04 tick skips and the 10:05
                // tick saves.
                if (_lastAutoSave == null || (_lastModified >= _lastAutoSave && (DateTime.Now - _lastAutoSave) >= EditorSettings.Default.AutoSaveInterval))
                {
                    if (_autoSaveFile == null)
                    {
                        // Named after the real file when one exists, otherwise after the generated
                        // name.
                        _autoSaveFile = DatabaseProject.Instance.GenerateAutoSaveFileName(FileName != null ? Path.GetFileName(FileName) : GeneratedName);
                    }
                    // Writes only to the auto-save path, leaving FileName and _lastFileWrite
                    // untouched.
                    DoSaveFile(_autoSaveFile);
                    _lastAutoSave = DateTime.Now;
                }
            }
        }

        private void AddToFavorites()
        {
            // The command's CanExecute checked CreateAppObject for non-null; this call creates a
            // new object.
            CreateAppObject().AddToFavorites();
        }

        public void InitializeGeneratedName()
        {
            if (!_fileNameCounters.ContainsKey(Extension))
            {
                _fileNameCounters[Extension] = 0;
            }
            // Example: with prefix "Script" and extension "sql", the first call gives
            // "Script1.sql" and the next "Script2.sql".
            _fileNameCounters[Extension]++;
            GeneratedName = GeneratedPrefix + _fileNameCounters[Extension] + "." + Extension;
        }

        protected abstract string DialogFilter { get; }
        protected abstract ContentBasedProjectItem CreateProjectItem();

        public virtual bool SaveAsFile()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.DefaultExt = "." + Extension;
            dialog.Filter = DialogFilter;
            dialog.FileName = GeneratedName;
            dialog.InitialDirectory = DatabaseProject.Instance.ProjectFolder;

            // ShowDialog returns a nullable bool; only an explicit true proceeds, otherwise false
            // is returned.
            if (dialog.ShowDialog() == true)
            {
                // Inside the project folder the save goes through a new project item that is
                // registered with the project; elsewhere it is a plain file save.
                if (DatabaseProject.Instance.PathIsInProjectFolder(dialog.FileName))
                {
                    ContentBasedProjectItem item = CreateProjectItem();
                    item.Name = Path.GetFileName(dialog.FileName);
                    DoSaveToProjectItem(item);
                    DatabaseProject.Instance.AddProjectItem(item);
                    ProjectItem = item;
                    NotifyChanged("HeaderText");
                    ReloadProjectItemsViewModel();
                    // In this branch FileName is set but DoSaveFile is not called; the item has
                    // written the file, so its write time is recorded. AfterSave still clears the
                    // modified state.
                    FileName = dialog.FileName;
                    _lastFileWrite = File.GetLastWriteTime(FileName);
                    AfterSave();
                }
                else
                {
                    FileName = dialog.FileName;
                    // Save writes the file and also updates ProjectItem if the document already
                    // has one.
                    Save();
                }
                return true;
            }
            else return false;
        }

        protected virtual void DoSaveFile(string fileName)
        {
            string text = GetEditorText();
            using (StreamWriter write = new StreamWriter(fileName))
            {
                write.Write(text);
            }
        }

        public virtual void Save()
        {
            // Requires FileName; SaveToFile sends documents without one through SaveAsFile.
            DoSaveFile(FileName);

            if (ProjectItem != null)
            {
                DoSaveToProjectItem(ProjectItem);
                ReloadProjectItemsViewModel();
            }

            // Recorded right after our own write so OnAppActivate does not report it as an outside
            // change.
            _lastFileWrite = File.GetLastWriteTime(FileName);
            AfterSave();
        }

        protected virtual void DoSaveToProjectItem(ContentBasedProjectItem item)
        {
            item.Content = GetEditorText();
        }

        protected virtual void AfterSave()
        {
            Unmodify();
        }

        public void Load()
        {
            DoLoadFile(FileName);
            // ProjectItem is replaced by this lookup and becomes null when the file is not a
            // content project item.
            ProjectItem = DatabaseProject.Instance.FindProjectItemByFile(FileName) as ContentBasedProjectItem;

            _lastFileWrite = File.GetLastWriteTime(FileName);
            NotifyChanged("HeaderText");
            AfterLoad();
        }

        public abstract string GetEditorText();
        public abstract void SetEditorText(string value);

        protected virtual void AfterLoad()
        {
        }

        protected virtual void DoLoadFile(string filename)
        {
            using (StreamReader read = new StreamReader(filename))
            {
                SetEditorText(read.ReadToEnd());
            }
        }

        public override void OnAppActivate()
        {
            base.OnAppActivate();
            if (!CheckReloadOnActivate) return;
            if (_processingActivateEvent) return;

            _processingActivateEvent = true;
            try
            {
                // Prompts only when a baseline exists, the file still exists and its write time
                // differs from the baseline.
                if (_lastFileWrite != null && FileName != null && File.Exists(FileName) && _lastFileWrite.Value != File.GetLastWriteTime(FileName))
                {
                    if (Dialog.Confirm(string.Format("File {0} has changed outside SQL Database Studio, reload?", FileName)))
                    {
                        Load();
                    }
                    else
                    {
                        // Declining adopts the new time as the baseline, so the same change is not
                        // asked about again.
                        _lastFileWrite = File.GetLastWriteTime(FileName);
                    }
                }
            }
            finally
            {
                _processingActivateEvent = false;
            }

        }

        public virtual bool CheckReloadOnActivate
        {
            get { return true; }
        }

        public override bool SaveToFile()
        {
            if (FileName == null)
            {
                // The document is made active before its save dialog opens.
                MainWindowModel.Instance.ActiveDocument = this;
                return SaveAsFile();
            }
            else
            {
                Save();
                return true;
            }
        }

        protected virtual void ChangedFileName()
        {
        }

        public override string HeaderText
        {
            get
            {
                string res = FileName != null ? Path.GetFileName(FileName) : GeneratedName;
                // Unsaved changes get a leading star, e.g. "Script1.sql" becomes "*Script1.sql".
                if (IsModified) res = "*" + res;
                return res;
            }
        }

        public override string ToolTipText
        {
            get
            {
                if (FileName != null)
                    return FileName;
                else
                    return base.ToolTipText;
            }
        }


        public virtual bool SaveEnabled()
        {
            return FileName != null && !IsReadOnly;
        }


        public override bool? RequestReuse()
        {
            // Text files always reuse the open window without asking.
            return true;
        }

        public virtual bool AllowSaveUnmodified
        {
            get { return false; }
        }

        public virtual bool SaveTextEnabled
        {
            // Saving is enabled for untitled or modified documents, or whenever a subclass allows
            // saving unmodified text.
            get { return (FileName == null || IsModified || AllowSaveUnmodified); }
        }



        public override void AfterDeserializeFromXml()
        {
            // Restored documents reload their text from disk; the base deserializer calls this
            // only once the document is visible.
            Load();
        }

        public override bool ShouldSerializeToXml
        {
            // Untitled documents are left out of the saved layout.
            get { return FileName != null; }
        }


    }

    public class PortableViewViewModel: TableDataViewModelBase
    {
        public PortableViewAppObject PortableView { get; set; }

        public PortableViewViewModel(PortableViewAppObject portableView, DatabaseConnectionBase connection)
            : base(connection)
        {
            PortableView = portableView;
            Redisplay();
        }

        /// <summary>
        /// Leaves PortableView null, so DeserializeFromXml must run before members that read it,
        /// such as HeaderText.
        /// </summary>
        public PortableViewViewModel()
            : base(null)
        {


        }


        public override string HeaderText
        {
            get { return PortableView.Name; }
        }


        public override string Image
        {
            get
            {
                // The cross icon marks a visible document with no display, which Redisplay leaves
                // when the view has no result info.
                if (Display == null && DocumentShouldBeVisible)
                    return "/Images/table_data_cross_small.png";
                else
                    return "/Images/table_datasmall.png";
            }
        }

        public override TableInfo Structure
        {
            get { return PortableView.ResultInfo.ToTableInfo(false); }
        }

        public override string GetShortName()
        {
            return PortableView.Name;
        }

        public override void Redisplay()
        {
            if (PortableView.ResultInfo == null)
            {
                Display = null;
            }
            else
            {
                // The display is built from the view and the main window's non-null column layout
                // for this document.
                Display = new TableDataDisplay(PortableView, MainWindowModel.Instance.GetNotNullColumnLayout(this));
            }
        }

        public override string GetContentKey(bool includeConnection)
        {
            // Example: a view named "Orders" gives the pair name=Orders, plus connection and
            // database when requested.
            return CreateContentKey(includeConnection, "pview", "name", PortableView.Name);
        }

        public override AppObject AssociatedAppObject
        {
            get
            {
                return PortableView;
            }
        }

        public override void DeserializeFromXml(System.Xml.XmlElement xml)
        {
            string name = XmlTool.FindElement(xml, "PortableViewName").InnerText;
            // Project items are looked up by lower-cased name. The cast throws if the item is not
            // a SqlScriptProjectItem, and the indexer lookup can fail if the name is gone from the
            // project. It is set before the base call, whose AfterDeserializeFromXml redisplays it.
            PortableView = new PortableViewAppObject((SqlScriptProjectItem)DatabaseProject.Instance.Items[name.ToLower()]);
            base.DeserializeFromXml(xml);
        }

        public override void SerializeToXml(XmlElement xml)
        {
            base.SerializeToXml(xml);
            // The name is added after the base output; DeserializeFromXml reads it back before
            // calling the base.
            XmlTool.AddChild(xml, "PortableViewName").InnerText = PortableView.Name;
        }

        public override string ToolTipText
        {
            get
            {
                return StringTool.JoinLines("Portable view " + PortableView.Name, DatabaseToolTipText);
            }
        }
    }
}
