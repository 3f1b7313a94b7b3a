/*
 * Main-window view model, created once through Instance. It keeps every open document in
 * AllDocuments, the subset now shown in Documents, and tool panes in Tools and ToolsByName, and it
 * exposes the ribbon commands and status-bar properties. Workspaces are saved and restored as an
 * XML list of documents, while layouts travel as messenger messages. A temporary workspace sets
 * _tempWorkspace and can end itself on a connection switch or when a document opens. Connection
 * switches and structure loads arrive through the SendMessage overloads, which refilter the shown
 * documents with HandleDocumentsSwitch and rebuild the tool lists with LoadMetaData. Assigning
 * DbProject tears everything down, then sets up the new project and its global workspace.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ChangeSet;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.DetailsView;
using TeldaVan.Core.Diagrams;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.ListModels;
using TeldaVan.Core.LocalDb;
using TeldaVan.Core.Maps;
using TeldaVan.Core.Messages;
using TeldaVan.Core.ModelSync;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.QueryDesign;
using TeldaVan.Core.RelatedDataSync;
using TeldaVan.Core.Relations;
using TeldaVan.Core.Settings;
using TeldaVan.Core.SqlProfiler;
using TeldaVan.Core.TableEditor;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.Widgets;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetMiners;
using DbShell.Common;
using DbShell.Core;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml;

namespace TeldaVan.Core.MainWindow
{
    /// <summary>
    /// Implements IDockViewModel, so the docking layer resolves saved content ids through
    /// DeserializeContent and binds to Documents, Tools and ActiveDocument.
    /// </summary>
    public class MainWindowModel : ViewModelBase, IDockViewModel
    {
        /// <summary>
        /// Only has an effect while a temporary workspace exists: the HideDocuments getter also
        /// requires _tempWorkspace to be non-null.
        /// </summary>
        bool _hideDocuments;
        /// <summary>
        /// Non-null exactly while a temporary workspace is active. Its flags decide whether a
        /// connection switch (SendMessage(ConnectionSwitch)) or a document open (OpenDocumentModel)
        /// returns to the global workspace.
        /// </summary>
        TempWorkspaceFlags _tempWorkspace;
        bool _switchingDocuments;
        ViewModelBase _activeDocument;
        /// <summary>
        /// The most recent DocumentViewModel that became active. Activating a tool pane leaves it
        /// unchanged, so the ribbon's Current*View properties keep pointing at the last document
        /// while a tool has focus.
        /// </summary>
        DocumentViewModel _lastActiveDocument;
        ToolViewModel _lastTool;
        /// <summary>
        /// Time the current document was activated. The ActiveDocument setter uses it to report how
        /// long the previous document was browsed.
        /// </summary>
        DateTime? _lastDocumentChanged;
        bool _shouldHandlePrevent;
        bool _closingDocuments;
        string _versionInfoText;
        bool _checkVersionStatusVisible;
        bool _downloadButtonVisible;
        bool _installButtonVisible;
        /// <summary>
        /// Backing field of the lazily created singleton returned by Instance.
        /// </summary>
        private static MainWindowModel _instance;
        private bool _isLoadingProject;
        /// <summary>
        /// Set by OnWindowStartup when a project path was supplied for startup.
        /// </summary>
        public bool OpenedProjectOnStartup;
        /// <summary>
        /// Project path to open once the window starts. OnWindowStartup consumes it and then resets
        /// it to null, so it runs only once.
        /// </summary>
        public string OpenProjectOnStartup;
        /// <summary>
        /// Together with the two fields below, passed to DatabaseProject.GetConnectionItem in
        /// SetDbProject to choose the connection opened with the project.
        /// </summary>
        public string OpenConnectionOnStartup;
        public string OpenDatabaseOnStartup;
        public string OpenLinkedServerOnStartup;
        bool _backstageVisible;
        DatabaseProject _dbProject;

        /// <summary>
        /// True only while a temporary workspace is active and the workspace asked to hide
        /// documents. The setter refilters Documents immediately.
        /// </summary>
        public bool HideDocuments
        {
            get
            {
                return _tempWorkspace != null && _hideDocuments;
            }
            set
            {
                _hideDocuments = value;
                NotifyChanged("HideDocuments");
                HandleDocumentsSwitch();
            }
        }

        /// <summary>
        /// Setting true saves the global workspace and starts a temporary one. Setting false drops
        /// the temporary flags and reloads the global workspace. Setting the current value again
        /// does nothing.
        /// </summary>
        public bool IsTemporaryWorkspace
        {
            get
            {
                return _tempWorkspace != null;
            }
            set
            {
                if (value == IsTemporaryWorkspace)
                    return;
                if (value)
                {
                    // Must run before _tempWorkspace is assigned, because SaveGlobalWorkspace
                    // returns early once IsTemporaryWorkspace is true. Swapping these two lines
                    // would leave the global workspace unsaved.
                    SaveGlobalWorkspace();
                    // CurrentWorkspaceName is still read from the project cache here because
                    // _tempWorkspace is null, so the temporary workspace keeps the name of the
                    // workspace it was started from. Both close flags are false, so only an
                    // explicit reset ends it.
                    _tempWorkspace = new TempWorkspaceFlags { CloseOnConnectionChange = false, CloseOnDocumentOpen = false, WorkspaceName = CurrentWorkspaceName };
                }
                else
                {
                    // Cleared before loading, so CurrentWorkspaceName and the layout logic see the
                    // global state again.
                    _tempWorkspace = null;
                    LoadGlobalWorkspace();
                }
                TemporaryWorkspaceChanged();
            }
        }

        /// <summary>
        /// Options of an active temporary workspace, filled either from IsTemporaryWorkspace or
        /// from a WorkspaceProjectItem in DoLoadWorkspace.
        /// </summary>
        public class TempWorkspaceFlags
        {
            public bool CloseOnConnectionChange;
            public bool CloseOnDocumentOpen;
            public string WorkspaceName;
        }

        /// <summary>
        /// All three properties depend on _tempWorkspace, so every change to it has to announce all
        /// of them.
        /// </summary>
        void TemporaryWorkspaceChanged()
        {
            NotifyChanged("IsTemporaryWorkspace");
            NotifyChanged("HideDocuments");
            NotifyChanged("CurrentWorkspaceName");
        }

        /// <summary>
        /// Activates a document and first aligns the current connection with the document's own
        /// connection. With switchDatabase false the connection is never changed: a document on
        /// another database is marked DetachedFromDb instead. A ConnectionSwitchAbort thrown during
        /// the switch (see AbortSwitchConnection) cancels the activation.
        /// </summary>
        public async Task SwitchDocoument(DocumentViewModel document, bool switchDatabase)
        {
            if (document == null)
                return;
            // Nothing to align when the document has no connection or already uses the current
            // one.
            if (document.RelatedConnection != null && !document.RelatedConnection.IsCurrentConnection)
            {
                // Server-mode documents only need the right server, so the switch goes to that
                // server's "master" database item, and only when the server differs.
                if (document.ConnectionMode == DocumentConnectionMode.ServerConnection)
                {
                    // switch only server
                    if (!document.RelatedConnection.IsCurrentServerConnection)
                    {
                        if (switchDatabase)
                        {
                            // A document already detached from its database is activated without
                            // pulling the connection back to it.
                            if (!document.DetachedFromDb)
                                try
                                {
                                    await DatabaseConnection.Switch(DatabaseProject.Instance.GetDatabaseProjectItem(document.RelatedConnection.ServerItem, "master"));
                                }
                                catch (ConnectionSwitchAbort)
                                {
                                    // The switch was cancelled, so the document is left inactive.
                                    return;
                                }
                        }
                        else
                        {
                            // The caller chose not to change the connection, so the document is
                            // flagged as detached and stays on its own database.
                            document.DetachedFromDb = true;
                        }
                    }
                }
                else
                {
                    if (switchDatabase)
                    {
                        if (!document.DetachedFromDb)
                            try
                            {
                                await DatabaseConnection.Switch(document.RelatedConnection);
                            }
                            catch (ConnectionSwitchAbort)
                            {
                                return;
                            }
                    }
                    else
                    {
                        document.DetachedFromDb = true;
                    }
                }
            }
            // Reached after any successful switch or when no switch was needed.
            ActiveDocument = document;
        }

        /// <summary>
        /// Hides every tool pane before broadcasting the layout. DeserializeContent sets IsVisible
        /// back for each tool id that the layout resolves, so tools missing from the layout stay
        /// hidden.
        /// </summary>
        public void SendLoadLayoutMessage(LoadWorkspaceLayout msg)
        {
            foreach (var tool in Tools)
            {
                tool.IsVisible = false;
            }
            Messenger.Default.Send(msg);
        }

        /// <summary>
        /// Runs DoLoadWorkspace at ApplicationIdle priority and awaits the dispatcher operation, so
        /// the wait message set here can show before the work starts. It is cleared once the
        /// operation has run.
        /// </summary>
        public async void LoadWorkspace(WorkspaceProjectItem item)
        {
            SetWaitMessage("Switching workspace...");
            await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                DoLoadWorkspace(item);
            }));
            ClearWaitMessage();
        }

        /// <summary>
        /// Restores a saved workspace. In order: optionally close every document, merge in the
        /// saved documents, set the temporary-workspace flags, apply the tool layout, refilter
        /// visible documents and switch the connection. A refused close prompt aborts before
        /// anything changes.
        /// </summary>
        private void DoLoadWorkspace(WorkspaceProjectItem item)
        {
            if (item.CloseAllDocuments)
            {
                // The user cancelled the save prompt, so the workspace is not loaded at all.
                if (AllowCloseDocuments() == false)
                    return;
                foreach (var d in AllDocuments)
                {
                    // Each document is closed explicitly, because Clear below raises a Reset event
                    // that the AllDocuments handler in InitializeContent does not treat as a
                    // removal.
                    d.Close();
                }
                AllDocuments.Clear();
                Documents.Clear();
            }
            // LoadDocuments skips content ids that are already open, so without CloseAllDocuments
            // the saved documents are merged with the open ones.
            if (File.Exists(item.DocumentsFileName))
            {
                LoadDocuments(item.DocumentsFileName);
            }
            // Written to the field without notification. TemporaryWorkspaceChanged below raises
            // HideDocuments, and HandleDocumentsSwitch applies it.
            _hideDocuments = item.HideAllDocuments;

            if (item.TemporaryWorkspace)
            {
                // The global workspace is saved before _tempWorkspace is set, for the same reason
                // as in IsTemporaryWorkspace.
                SaveGlobalWorkspace();
                _tempWorkspace = new TempWorkspaceFlags
                {
                    CloseOnConnectionChange = item.SwitchOnConnectionChange,
                    CloseOnDocumentOpen = item.SwitchOnDocumentOpen,
                    WorkspaceName = item.DisplayName
                };
            }
            else
            {
                _tempWorkspace = null;
            }

            TemporaryWorkspaceChanged();

            // Tool layout is restored only for workspaces that saved it; otherwise the current
            // panes stay as they are.
            if (item.SaveToolLayout)
            {
                SendLoadLayoutMessage(new LoadWorkspaceLayout
                {
                    LayoutFile = item.LayoutFileName,
                    PredefinedLayoutName = item.PredefinedLayoutResource
                });
            }
            // Runs after the flags and layout are set, because document visibility may depend on
            // HideDocuments and the new workspace state.
            HandleDocumentsSwitch();

            Messenger.Default.Send(new UpdateRibbonTab());

            if (item.SaveCurrentConnection)
            {
                // The connection is looked up by saved server and database name. When no match is
                // found, the current connection stays.
                var serverItem = DbProject.FindConnection(item.ConnectionName, item.DatabaseName);
                if (serverItem != null)
                {
                    DatabaseConnection.Switch(serverItem);
                }
            }

            // Only a non-temporary workspace becomes the persisted current name; a temporary one
            // reports its name through _tempWorkspace.
            if (!item.TemporaryWorkspace)
            {
                CurrentWorkspaceName = item.DisplayName;
            }
        }
        /// <summary>
        /// Recomputes Documents from AllDocuments using each document's DocumentShouldBeVisible. It
        /// hides and removes documents that no longer qualify, shows and appends those that now
        /// qualify, restores the active document remembered for the current connection, and tells
        /// every shown document about the switch.
        /// </summary>
        public void HandleDocumentsSwitch()
        {
            // store last document

            DocumentViewModel lastActiveDocument = null;
            // The ActiveDocument setter stores the active document on the connection, so each
            // connection remembers its own last document.
            if (DatabaseConnection.Current != null)
                lastActiveDocument = DatabaseConnection.Current.LastActiveDocument;

            _switchingDocuments = true;

            // Collected first and removed in a second loop, because removing from Documents while
            // enumerating it would throw.
            List<DocumentViewModel> invisible = new List<DocumentViewModel>();
            foreach (var item in Documents)
            {
                if (!item.DocumentShouldBeVisible)
                {
                    invisible.Add(item);
                }
            }

            foreach (var item in invisible)
            {
                item.HandleHide();
                Documents.Remove(item);
            }
            // Newly visible documents are appended in AllDocuments order. Only one that was hidden
            // before this call can become active here; one that stayed visible is left as it is.
            foreach (var item in AllDocuments)
            {
                if (item.DocumentShouldBeVisible && !Documents.Contains(item))
                {
                    Documents.Add(item);
                    item.HandleShow();
                    if (lastActiveDocument == item)
                    {
                        ActiveDocument = item;
                    }
                }
            }
            // Runs for every shown document, including those that were already visible before the
            // switch.
            foreach (var item in Documents)
            {
                item.AfterConnectionSwitch();
            }
            _switchingDocuments = false;
        }

        /// <summary>
        /// Writes the tool layout and the full document list of the global workspace. It is skipped
        /// without a project and while a temporary workspace is active, so temporary changes never
        /// overwrite the global workspace.
        /// </summary>
        public void SaveGlobalWorkspace()
        {
            if (DbProject == null)
                return;

            if (IsTemporaryWorkspace)
                return;
            // The layout itself is written by whichever listener handles SaveWorkspaceLayout; this
            // class only supplies the file name.
            Messenger.Default.Send(new SaveWorkspaceLayout 
            {
                LayoutFile = DbProject.GlobalWorkspaceLayoutFile
            });
            // DoLoadGlobalWorkspace compares the stored value with the same literal and ignores
            // the saved layout file when they differ. Both places must be changed together.
            DbProject.KeyValueCache.GlobalWorkspaceVersion = "9";
            // AllDocuments is saved rather than Documents, so documents hidden by the current
            // connection are kept too.
            SaveDocuments(DbProject.GlobalWorkspaceDocumentstFile, AllDocuments);
        }

        /// <summary>
        /// Writes a "Documents" root with one "Document" child per document whose
        /// ShouldSerializeToXml is true, and overwrites the file. LoadDocuments reads the same
        /// shape back.
        /// </summary>
        public void SaveDocuments(string file, IEnumerable<DocumentViewModel> documents)
        {
            var doc = XmlTool.CreateDocument("Documents", false);
            foreach (var item in documents)
            {
                if (item.ShouldSerializeToXml)
                {
                    var el = XmlTool.AddChild(doc.DocumentElement, "Document");
                    item.SerializeToXml(el);
                }
            }
            doc.Save(file);
        }

        /// <summary>
        /// Rebuilds documents from a file written by SaveDocuments. Each element is created by
        /// reflection from its "type" attribute and filled by DeserializeFromXml. The new documents
        /// go only into AllDocuments; they become visible through HandleDocumentsSwitch or
        /// DeserializeContent. A missing file does nothing.
        /// </summary>
        public void LoadDocuments(string file)
        {
            if (File.Exists(file))
            {
                try
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    foreach (XmlElement el in doc.DocumentElement.GetElementsByTagName("Document"))
                    {
                        // Per-element failures are swallowed, so one unreadable or unknown
                        // document does not stop the others from loading.
                        try
                        {
                            var typeName = el.GetAttribute("type");
                            var contentId = XmlTool.FindElement(el, "ContentId").InnerText;
                            // A content id that is already open is skipped, so loading the same
                            // file twice does not duplicate documents.
                            if (AllDocuments.Any(x => x.ContentId == contentId))
                            {
                                continue;
                            }
                            // The type needs a public parameterless constructor. A type name that
                            // cannot be resolved gives null and makes CreateInstance throw, which
                            // the inner catch absorbs.
                            var doc1 = (DocumentViewModel)Activator.CreateInstance(Type.GetType(typeName));
                            doc1.DeserializeFromXml(el);
                            // Adding raises the CollectionChanged handler from InitializeContent,
                            // which calls AddedToDocuments on the new document.
                            AllDocuments.Add(doc1);
                        }
                        catch
                        {

                        }
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be parsed at all is logged, and the documents already
                    // open stay as they are.
                    _log.Error("DBSH-00000 Error loading workspace file " + file, ex);
                }
            }
        }

        /// <summary>
        /// Logger named after the declaring type.
        /// </summary>
        private static readonly ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Synchronous body of LoadGlobalWorkspace, also called directly by SetDbProject. It merges
        /// the saved documents, requests the saved layout with a built-in layout resource
        /// alongside, refilters visible documents and refreshes the ribbon tabs.
        /// </summary>
        private void DoLoadGlobalWorkspace()
        {
            if (DbProject == null)
                return;
            LoadDocuments(DbProject.GlobalWorkspaceDocumentstFile);

            var msg = new LoadWorkspaceLayout
            {
                LayoutFile = DbProject.GlobalWorkspaceLayoutFile,
                PredefinedLayoutName = "TeldaVan.Data.ModernLayout.xml"
            };
            // When the stored version differs from the one written by SaveGlobalWorkspace, the
            // layout file is dropped and only the predefined layout name stays in the message.
            if ("9" != DbProject.KeyValueCache.GlobalWorkspaceVersion)
            {
                msg.LayoutFile = null;
            }
            SendLoadLayoutMessage(msg);
            HandleDocumentsSwitch();
            Messenger.Default.Send(new UpdateRibbonTab());
        }

        /// <summary>
        /// Same pattern as LoadWorkspace: the work is queued at ApplicationIdle and awaited through
        /// the operation's Task, so the wait message shows first.
        /// </summary>
        public async void LoadGlobalWorkspace()
        {
            SetWaitMessage("Switching workspace...");
            await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(DoLoadGlobalWorkspace)).Task;
            ClearWaitMessage();
        }

        /// <summary>
        /// Closes only the documents currently shown. Documents hidden by the active connection
        /// stay open.
        /// </summary>
        public void CloseAll()
        {
            CloseDocuments(x => x.DocumentShouldBeVisible);
        }

        /// <summary>
        /// Closes every document, shown or hidden.
        /// </summary>
        public void CloseAllDocuments()
        {
            CloseDocuments(x => true);
        }

        /// <summary>
        /// Both prompts run before anything closes: unsaved changes first, then connection
        /// warnings. Cancelling either leaves every document open. Every tool pane is closed
        /// whatever the filter.
        /// </summary>
        public void CloseDocuments(Func<DocumentViewModel, bool> filter)
        {
            if (!AllowCloseDocuments(filter))
                return;
            if (!AllowCloseConnection(filter))
                return;
            try
            {
                // Reset in finally, so an exception thrown by a document's Close cannot leave the
                // flag set.
                _closingDocuments = true;
                foreach (DocumentViewModel item in AllDocuments.Where(filter))
                {
                    item.Close();
                }
                foreach (var item in Tools)
                {
                    item.Close();
                }
                Documents.RemoveIf(filter);
                AllDocuments.RemoveIf(filter);
            }
            finally
            {
                _closingDocuments = false;
            }
        }

        /// <summary>
        /// Tears down every document and tool without asking about unsaved changes. Callers such as
        /// SetDbProject and OpenProject run the prompts themselves or accept the loss.
        /// </summary>
        public void CloseAllWindows()
        {
            foreach (var item in Documents)
            {
                // Only shown documents get HandleHide; every document in AllDocuments gets Close
                // below.
                item.HandleHide();
            }
            foreach (var item in AllDocuments)
            {
                item.Close();
            }
            foreach (var item in Tools)
            {
                item.Close();
            }
            // Clear raises Reset, so the Remove branch of the AllDocuments handler does not close
            // the documents a second time.
            Documents.Clear();
            AllDocuments.Clear();
            Tools.Clear();
        }

        /// <summary>
        /// Read from and saved to the general settings on every access. The constructor uses the
        /// same setting to decide whether the backstage view starts open.
        /// </summary>
        public bool OpenMainWindowOnStartup
        {
            get
            {
                return GeneralSettings.Default.OpenMainWindowOnStartup;
            }
            set
            {
                GeneralSettings.Default.OpenMainWindowOnStartup = value;
                GeneralSettings.Default.Save();
            }
        }

        public ObservableCollection<ProcessViewModel> Processes
        {
            get; private set;
        }

        /// <summary>
        /// The process is added to Processes before its window is shown and started, so it is
        /// listed while it runs.
        /// </summary>
        public void RunProcess(IRunnable cmd, string processName)
        {
            var process = new ProcessViewModel(cmd, processName);
            Processes.Add(process);
            process.ShowWindow();
            process.Start();
        }

        /// <summary>
        /// Filled by ReloadPortableViews with the project's portable-view candidates that have
        /// ResultInfo. RefreshFactorClassSet passes the same list on.
        /// </summary>
        public List<PortableViewAppObject> PortableViews
        {
            get
            {
                return _portableViews;
            }
        }
        public TablesViewModel TablesViewModel
        {
            get
            {
                return _tablesViewModel;
            }
        }
        public ViewsViewModel ViewsViewModel
        {
            get
            {
                return _viewsViewModel;
            }
        }
        public FunctionsViewModel FunctionsViewModel
        {
            get
            {
                return _functionsViewModel;
            }
        }
        public FavoritesViewModel FavoritesViewModel
        {
            get
            {
                return _favoritesViewModel;
            }
        }

        /// <summary>
        /// Forwarded to every open document, including those hidden for the current connection.
        /// </summary>
        public void HandleServerConnectionLoaded(ServerProjectItem server)
        {
            foreach (var document in AllDocuments)
            {
                document.HandleServerConnectionLoaded(server);
            }
        }

        public ProcessesViewModel ProcessesViewModel
        {
            get
            {
                return _processesViewModel;
            }
        }
        public DocumentListViewModel DocumentListViewViewModel
        {
            get
            {
                return _documentListViewViewModel;
            }
        }

        public ConnectionTreeViewModel ConnectionTreeViewModel
        {
            get
            {
                return _connectionTreeViewModel;
            }
        }

        /// <summary>
        /// Documents shown in the docking area: those of AllDocuments that pass
        /// DocumentShouldBeVisible, plus placeholder documents from CreateDummyFile, which never
        /// enter AllDocuments.
        /// </summary>
        public ObservableCollection<DocumentViewModel> Documents
        {
            get
            {
                return _documents;
            }
        }
        /// <summary>
        /// Every open document, visible or not. Add and Remove on it trigger AddedToDocuments and
        /// Close through the handler set up in InitializeContent.
        /// </summary>
        public ObservableCollection<DocumentViewModel> AllDocuments
        {
            get
            {
                return _allDocuments;
            }
        }

        /// <summary>
        /// Tool panes currently placed in the layout. ToolsByName holds every tool, and tools enter
        /// this list through DeserializeContent or ShowToolWindow.
        /// </summary>
        public ObservableCollection<ToolViewModel> Tools
        {
            get
            {
                return _tools;
            }
        }

        /// <summary>
        /// The details pane, also registered in ToolsByName under "details".
        /// </summary>
        public DetailsViewModel DetailsModel
        {
            get
            {
                return _detailsViewModel;
            }
        }

        /// <summary>
        /// These tool view models are created together with this object and registered under fixed
        /// keys in InitializeContent.
        /// </summary>
        TablesViewModel _tablesViewModel = new TablesViewModel();
        ViewsViewModel _viewsViewModel = new ViewsViewModel();
        FunctionsViewModel _functionsViewModel = new FunctionsViewModel();
        ConnectionTreeViewModel _connectionTreeViewModel = new ConnectionTreeViewModel();
        ProjectTreeViewModel _projectTreeViewModel = new ProjectTreeViewModel();
        FavoritesViewModel _favoritesViewModel = new FavoritesViewModel();
        ProcessesViewModel _processesViewModel = new ProcessesViewModel();
        DocumentListViewModel _documentListViewViewModel = new DocumentListViewModel();
        DetailsViewModel _detailsViewModel = new DetailsViewModel();
        /// <summary>
        /// Maps tool ids to tool view models. The keys are the content ids used by
        /// DeserializeContent and the parameters of ShowToolWindowCommand.
        /// </summary>
        public Dictionary<string, ToolViewModel> ToolsByName = new Dictionary<string, ToolViewModel>();
        List<PortableViewAppObject> _portableViews = new List<PortableViewAppObject>();
        ObservableCollection<DocumentViewModel> _documents = new ObservableCollection<DocumentViewModel>();
        ObservableCollection<DocumentViewModel> _allDocuments = new ObservableCollection<DocumentViewModel>();
        ObservableCollection<ToolViewModel> _tools = new ObservableCollection<ToolViewModel>();

        /// <summary>
        /// Hooks AllDocuments so an added document gets AddedToDocuments and a removed one gets
        /// Close. Only the Add and Remove actions are handled: Clear (Reset) closes nothing, which
        /// is why the clearing callers close the documents themselves. Then registers the tools by
        /// id.
        /// </summary>
        private void InitializeContent()
        {
            AllDocuments.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (var item in e.NewItems)
                    {
                        ((DocumentViewModel)item).AddedToDocuments();
                    }
                }
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (var item in e.OldItems)
                    {
                        ((DocumentViewModel)item).Close();
                    }
                }
            };
            // These keys have to match the content ids stored in saved layouts, or
            // DeserializeContent will return placeholder documents instead of the tools.
            ToolsByName["tables"] = _tablesViewModel;
            ToolsByName["views"] = _viewsViewModel;
            ToolsByName["functions"] = _functionsViewModel;
            ToolsByName["connections"] = _connectionTreeViewModel;
            ToolsByName["project"] = _projectTreeViewModel;
            ToolsByName["favorites"] = _favoritesViewModel;
            ToolsByName["processes"] = _processesViewModel;
            ToolsByName["documents"] = _documentListViewViewModel;
            ToolsByName["details"] = _detailsViewModel;
        }

        /// <summary>
        /// Active docking item, either a document or a tool pane. When a document becomes active
        /// the setter deactivates the previous document, remembers the new one as the last active
        /// document and on the current connection, notifies the context-menu dispatcher and records
        /// how long the previous document was browsed.
        /// </summary>
        public ViewModelBase ActiveDocument
        {
            get { return _activeDocument; }
            set
            {
                if (_activeDocument != value)
                {

                    // Captured before any field changes, so the usage record below describes the
                    // document being left.
                    var oldDocument = _lastActiveDocument;
                    var oldDocumentChanged = _lastDocumentChanged;

                    if (value is ToolViewModel)
                        _lastTool = (ToolViewModel)value;
                    // Only a document is deactivated here; tool panes have no IsActive flag in
                    // this code.
                    if (_activeDocument is DocumentViewModel)
                    {
                        ((DocumentViewModel)_activeDocument).IsActive = false;
                    }
                    _activeDocument = value;
                    var ac = _activeDocument as DocumentViewModel;
                    if (ac != null)
                    {
                        _lastDocumentChanged = DateTime.Now;
                        // Stored per connection so HandleDocumentsSwitch can restore this document
                        // when the connection becomes current again.
                        if (DatabaseConnection.Current != null)
                            DatabaseConnection.Current.LastActiveDocument = ac;

                        ac.IsActive = true;
                        _lastActiveDocument = ac;
                    }
                    // A null value forgets the last document; a tool value keeps it.
                    if (value == null)
                        _lastActiveDocument = null;

                    // ActiveDocumentChanged is handed to ContextMenuActionDispatcher.Dispatch
                    // rather than being called here directly.
                    ContextMenuActionDispatcher.Dispatch(ActiveDocumentChanged);

                    // Recorded only when the last document really changed. Example: document A
                    // activated at time t and document B at t+30 s gives a record for A with
                    // Duration 30 s. Activating a tool in between records nothing and does not
                    // reset A's start time, so that tool time is counted for A.
                    if (oldDocument != _lastActiveDocument && oldDocumentChanged != null && oldDocument != null)
                    {
                        UsageStats.Add("BrowseDocument")
                            .Set("Model", oldDocument.GetType().Name)
                            .Set("ModelId", oldDocument.GetHashCode())
                            .Set("Duration", DateTime.Now - oldDocumentChanged.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null once the remembered document is no longer shown, for example hidden after a
        /// connection switch. Every Current*View property and tab-visibility flag built on it then
        /// reads as absent.
        /// </summary>
        public DocumentViewModel LastActiveDocument
        {
            get
            {
                if (!Documents.Contains(_lastActiveDocument))
                {
                    return null;
                }
                return _lastActiveDocument;
            }
        }

        /// <summary>
        /// Rebuilds the tables, views and routines lists from DatabaseConnection.CurrentStructure
        /// for the phases set in the flags, with all four phases as the default. Each selected list
        /// is cleared first, so it ends up empty when no structure is loaded. The Structures phase
        /// then reloads portable views, project item lists and the factor class set, in that order.
        /// </summary>
        public void LoadMetaData(DatabaseAnalysePhase phase = DatabaseAnalysePhase.Tables | DatabaseAnalysePhase.Routines | DatabaseAnalysePhase.Views | DatabaseAnalysePhase.Structures)
        {
            try
            {
                // Selection updates are batched between BeginUpdate and EndUpdate; the finally
                // block closes the batch even if building an app object throws.
                GlobalAppObjectSelection.BeginUpdate();
                // Each phase is tested as a bit flag, so one call may rebuild any combination.
                // Example: Tables|Views rebuilds those two lists and leaves routines and portable
                // views untouched.
                if ((phase & DatabaseAnalysePhase.Tables) > 0)
                {
                    _tablesViewModel.Collection.Clear();
                    if (DatabaseConnection.CurrentStructure != null)
                    {
                        // ToArray iterates over a snapshot of the structure's collection.
                        foreach (var item in DatabaseConnection.CurrentStructure.Tables.ToArray())
                        {
                            // Tables that TableBackupInfo reports as hidden are left out of the
                            // tables list.
                            if (!TableBackupInfo.HideFromTableList(item))
                            {
                                var ta = new TableAppObject(item);
                                _tablesViewModel.Collection.Add(ta);
                                // Each new app object is passed to
                                // GlobalAppObjectSelection.UpgradeAppObject right after it is
                                // added to the list.
                                GlobalAppObjectSelection.UpgradeAppObject(ta);
                            }
                        }
                    }
                }
                if ((phase & DatabaseAnalysePhase.Views) > 0)
                {
                    _viewsViewModel.Collection.Clear();
                    if (DatabaseConnection.CurrentStructure != null)
                    {
                        foreach (var item in DatabaseConnection.CurrentStructure.Views.ToArray())
                        {
                            var va = new ViewAppObject(item);
                            _viewsViewModel.Collection.Add(va);
                            GlobalAppObjectSelection.UpgradeAppObject(va);
                        }
                    }
                }
                // Functions, stored procedures and triggers all go into the one functions list, in
                // that order.
                if ((phase & DatabaseAnalysePhase.Routines) > 0)
                {
                    _functionsViewModel.Collection.Clear();
                    if (DatabaseConnection.CurrentStructure != null)
                    {
                        foreach (var item in DatabaseConnection.CurrentStructure.Functions.ToArray())
                        {
                            var va = new FunctionAppObject(item);
                            _functionsViewModel.Collection.Add(va);
                            GlobalAppObjectSelection.UpgradeAppObject(va);
                        }
                        foreach (var item in DatabaseConnection.CurrentStructure.StoredProcedures.ToArray())
                        {
                            var va = new StoredProcedureAppObject(item);
                            _functionsViewModel.Collection.Add(va);
                            GlobalAppObjectSelection.UpgradeAppObject(va);
                        }
                        foreach (var item in DatabaseConnection.CurrentStructure.Triggers.ToArray())
                        {
                            var va = new TriggerAppObject(item);
                            _functionsViewModel.Collection.Add(va);
                            GlobalAppObjectSelection.UpgradeAppObject(va);
                        }
                    }
                }
            }
            finally
            {
                GlobalAppObjectSelection.EndUpdate();
            }
            // Checked outside the try block, after the lists are complete. Needs a loaded
            // structure, because the factor class set is built from it.
            if ((phase & DatabaseAnalysePhase.Structures) > 0 && DatabaseConnection.CurrentStructure != null)
            {
                ReloadPortableViews();
                ReloadAllProjectItemLists();
                // Runs after ReloadPortableViews so the new ColumnFactorClassSet is built from the
                // refreshed _portableViews list.
                RefreshFactorClassSet();
            }
        }

        /// <summary>
        /// Sends one ReloadProjectItems message per project item type; listeners for each type
        /// refresh their own lists.
        /// </summary>
        public void ReloadAllProjectItemLists()
        {
            ReloadProjectItemLists<SqlScriptProjectItem>();
            ReloadProjectItemLists<QueryDesignProjectItem>();
            ReloadProjectItemLists<DiagramProjectItem>();
            ReloadProjectItemLists<JobProjectItem>();
            ReloadProjectItemLists<CdlTableProjectItem>();
            ReloadProjectItemLists<LocalDbProjectItem>();
            ReloadProjectItemLists<UserWidgetProjectItem>();
            ReloadProjectItemLists<DbshProjectItem>();
            ReloadProjectItemLists<MapProjectItem>();
            ReloadProjectItemLists<ModelSyncProjectItem>();
            ReloadProjectItemLists<ChangeSetProjectItem>();
            ReloadProjectItemLists<SqlProfilerProjectItem>();
            ReloadProjectItemLists<RelatedDataSyncProjectItem>();
        }

        /// <summary>
        /// Replaces the current connection's factor class set with one built from the current
        /// structure and _portableViews. Without a connection it does nothing.
        /// </summary>
        public void RefreshFactorClassSet()
        {
            if (DatabaseConnection.Current != null)
                DatabaseConnection.Current.ColumnFactorClassSet = new ColumnFactorClassSet(DatabaseConnection.CurrentStructure, _portableViews);
        }

        /// <summary>
        /// Refills _portableViews from the project's candidates, keeping only those with
        /// ResultInfo, and mirrors them into the current connection's factor class set when one
        /// exists. DbProject must be set; it is dereferenced without a check.
        /// </summary>
        public void ReloadPortableViews()
        {
            _portableViews.Clear();
            if (DatabaseConnection.Current != null && DatabaseConnection.Current.ColumnFactorClassSet != null)
            {
                // The existing class set is emptied first, so views that lost their ResultInfo no
                // longer stay registered in it.
                DatabaseConnection.Current.ColumnFactorClassSet.RemoveAllPortableViews();
            }
            foreach (var item in DbProject.PortableViewCandidates)
            {
                if (item.ResultInfo != null)
                {
                    if (DatabaseConnection.Current != null && DatabaseConnection.Current.ColumnFactorClassSet != null)
                        DatabaseConnection.Current.ColumnFactorClassSet.AddPortableView(DatabaseConnection.CurrentStructure, item);
                    _portableViews.Add(item);
                }
            }
        }

        /// <summary>
        /// Runs the portable-view analysis and saves the structure on a thread-pool thread, then
        /// reloads the SQL script lists and portable views after the await. The wait message is
        /// pushed and popped in try/finally so it clears even when the analysis throws.
        /// </summary>
        public async Task RefreshPortableViewsStructureAsync()
        {
            try
            {
                PushWaitMessage("Refreshing view structure");
                await Task.Run(() =>
                {
                    var connection = DatabaseConnection.Current;
                    // Without a current connection nothing is analysed, but the lists below are
                    // still reloaded.
                    if (connection == null)
                        return;
                    connection.DoAnalysePortableViewsStructure();
                    connection.Item.SaveStructure();
                });
                ReloadProjectItemLists<SqlScriptProjectItem>();
                ReloadPortableViews();
            }
            finally
            {
                PopWaitMessage();
            }
        }

        TableInfo FindTable(NameWithSchema fullName)
        {
            if (DatabaseConnection.CurrentStructure != null)
            {
                var tbl = DatabaseConnection.CurrentStructure.Tables.FirstOrDefault(t => t.FullName == fullName);
                if (tbl != null)
                    return tbl;
            }
            return new TableInfo(null) { FullName = fullName };
        }
        ViewInfo FindView(NameWithSchema fullName)
        {
            if (DatabaseConnection.CurrentStructure != null)
            {
                var tbl = DatabaseConnection.CurrentStructure.Views.FirstOrDefault(t => t.FullName == fullName);
                if (tbl != null)
                    return tbl;
            }
            return new ViewInfo(null) { FullName = fullName };
        }

        /// <summary>
        /// Resolves a content id from a saved layout into the object the docking layer should host.
        /// A tool id gives the tool, made visible and added to Tools. An open document's ContentId
        /// gives that document, added to Documents. A null or unknown id gives a placeholder, which
        /// RemoveDummyFiles removes later.
        /// </summary>
        public object DeserializeContent(string contentId)
        {

            if (contentId == null)
                return CreateDummyFile();

            if (ToolsByName.ContainsKey(contentId))
            {
                var model = ToolsByName[contentId];
                model.IsVisible = true;
                if (Tools.Contains(model) == false)
                {
                    Tools.Add(model);
                }
                return model;
            }

            DocumentViewModel activeDoc = AllDocuments.FirstOrDefault(x => x.ContentId == contentId);
            if (activeDoc != null)
            {
                Documents.Add(activeDoc);
                return activeDoc;
            }

            return CreateDummyFile();
        }

        /// <summary>
        /// The placeholder goes only into Documents, so it is never saved, closed through
        /// AllDocuments or counted among the open documents.
        /// </summary>
        DocumentViewModel CreateDummyFile()
        {
            var dummy = new DummyDocumentViewModel();
            Documents.Add(dummy);
            return dummy;
        }

        /// <summary>
        /// Shorthand that checks every open document.
        /// </summary>
        public bool AllowCloseConnection()
        {
            return AllowCloseConnection(x => true);
        }

        /// <summary>
        /// Gathers the close-connection warning of each filtered document, skipping nulls. Without
        /// warnings it returns true and shows no dialog; with warnings the user's answer decides.
        /// </summary>
        public bool AllowCloseConnection(Func<DocumentViewModel, bool> filter)
        {
            string[] changed = AllDocuments.Where(filter).Select(x => x.GetCloseConnectionWarning()).Where(x => x != null).ToArray();

            if (changed.Any())
            {
                // The warnings are listed one per line under a fixed header. Example: warnings "A"
                // and "B" give the header, then "A", then "B".
                var message = "This operation requires closing current connection.\nFollowing operations must be done. Continue?\n" + changed.CreateDelimitedText("\n");
                return Dialog.Confirm(message);
            }

            return true;
        }

        /// <summary>
        /// Shorthand that checks every open document.
        /// </summary>
        public bool AllowCloseDocuments()
        {
            return AllowCloseDocuments(x => true);
        }

        /// <summary>
        /// Asks about every modified document that passes the filter. Yes saves each in turn and
        /// stops with false at the first failed save, so the documents before it stay saved. Cancel
        /// (null) returns false. No marks each one with AllowDiscardChanges. Without modified
        /// documents it returns true silently.
        /// </summary>
        public bool AllowCloseDocuments(Func<DocumentViewModel, bool> filter)
        {
            DocumentViewModel[] changed = AllDocuments.Where(filter).Where(f => f.IsModified).ToArray();

            if (changed.Any())
            {
                var rslt = Dialog.ConfirmWithCancel("Save changes of following files?\n" + string.Join("\n", changed.Select(f => f.HeaderText).ToArray()));
                if (rslt == true)
                {
                    foreach (var file in changed)
                    {
                        if (!file.SaveToFile())
                            return false;
                    }
                }
                if (rslt == null)
                    return false;

                if (rslt == false)
                {
                    foreach (var file in changed)
                    {
                        file.AllowDiscardChanges();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not shift the documents still to be checked.
        /// </summary>
        public void RemoveDummyFiles()
        {
            for (int i = Documents.Count - 1; i >= 0; i--)
            {
                if (Documents[i] is DummyDocumentViewModel)
                {
                    Documents.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The parameter's string form must be a ToolsByName key; an unknown key makes the
        /// dictionary indexer throw KeyNotFoundException. The tool is added if needed, made visible
        /// and activated.
        /// </summary>
        public void ShowToolWindow(object o)
        {
            var model = ToolsByName[o.ToString()];
            if (!Tools.Contains(model))
            {
                Tools.Add(model);
            }
            model.IsVisible = true;
            ActiveDocument = model;
        }

        /// <summary>
        /// Looks among shown documents for one with the same ContentKey and lets it decide through
        /// RequestReuse. Null reuses it without switching. True switches to it, changing the
        /// database when needed. False returns null so the caller opens the model as a new
        /// document. Only the first match is asked. A model without a ContentKey never reuses
        /// anything.
        /// </summary>
        public DocumentViewModel ReuseContent(DocumentViewModel model)
        {
            if (model.ContentKey == null)
                return null;
            foreach (var doc in Documents)
            {
                if (doc.ContentKey == model.ContentKey)
                {
                    var action = doc.RequestReuse();

                    if (action == null)
                        return doc;

                    if (action == true)
                    {
                        SwitchDocoument(doc, true);
                        return doc;
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Merges model into another document of the same type, or into a project item of
        /// TProjectItem that is not open yet. The user picks the target in the merge dialog. Then
        /// merge(target, model) runs, and the source document is optionally discarded.
        /// </summary>
        public void MergeModel<TProjectItem, TViewModel>(TViewModel model, Action<TViewModel, TViewModel> merge)
           where TProjectItem : ContentBasedProjectItem
            where TViewModel : TextFileViewModel, new()
        {
            var docs = AllDocuments.OfType<TViewModel>().Where(x => x != model).ToList();
            // A project item is excluded when it belongs to the source model or is already open in
            // one of the candidate documents, so no target appears twice.
            var pis = DbProject.GetItems<TProjectItem>().Where(x => x != model.ProjectItem && docs.All(y => y.ProjectItem != x)).ToList();
            var md = new MergeModelDialogModel();
            foreach (var doc in docs)
                md.Items.Add(new MergeModelItem { ViewModel = doc });
            foreach (var pi in pis)
                md.Items.Add(new MergeModelItem { ProjectItem = pi });
            // Discarding the source is offered, and preselected, only for a model that has no file
            // name yet.
            md.DiscardSourceEnabled = model.FileName == null;
            md.DiscardSource = md.DiscardSourceEnabled;
            if (Dialog.ShowMergeModelWindow(md))
            {
                var target = (TViewModel)md.SelectedItem.ViewModel;
                // The picked entry was a project item, so it is first opened in a new view model
                // of the same type.
                if (target == null)
                {
                    target = new TViewModel();
                    OpenContentProjectItem(
                        md.SelectedItem.ProjectItem, target);
                }
                else
                {
                    ActiveDocument = target;
                }
                merge(target, model);
                if (md.DiscardSource)
                {
                    // The source is closed and taken out of both lists after its content has been
                    // merged.
                    model.Close();
                    Documents.Remove(model);
                    AllDocuments.Remove(model);
                }
            }
        }
        /// <summary>
        /// Broadcasts a reload request for one project item type.
        /// </summary>
        public void ReloadProjectItemLists<T>() where T : ProjectItemBase
        {
            Messenger.Default.Send(new ReloadProjectItems<T>());
        }

        /// <summary>
        /// Priority is error, then warning, then connected; without a current connection it shows
        /// the disconnected image.
        /// </summary>
        public string StatusImage
        {
            get
            {
                if (DatabaseConnection.Current != null)
                {
                    if (DatabaseConnection.Current.IsError)
                    {
                        return "/Images/errorsmall.png";
                    }
                    if (DatabaseConnection.Current.IsWarning)
                    {
                        return "/Images/warningsmall.png";
                    }
                    return "/Images/connectedsmall.png";
                }
                return "/Images/disconnectedsmall.png";
            }
        }

        /// <summary>
        /// An active wait message wins, then the connection loading message, then the connection
        /// state.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (WaitMessageVisible)
                {
                    return WaitMessage;
                }
                if (DatabaseConnection.LoadingMessage != null)
                {
                    return DatabaseConnection.LoadingMessage;
                }
                if (DatabaseConnection.Current != null)
                {
                    if (DatabaseConnection.Current.IsError)
                    {
                        return "Connection failed";
                    }
                    if (DatabaseConnection.Current.IsWarning)
                    {
                        return "Connected with errors";
                    }
                    return "Connected";
                }
                return "Disconnected";
            }
        }
        public bool IsConnected
        {
            get
            {
                return DatabaseConnection.Current != null;
            }
        }

        public string StatusTextToolTip
        {
            get
            {
                if (DatabaseConnection.Current != null)
                {
                    return DatabaseConnection.Current.GetErrorMessage();
                }
                return null;
            }
        }

        /// <summary>
        /// True under the same first two conditions that StatusText checks.
        /// </summary>
        public bool ShowBusyIndicator
        {
            get
            {
                if (WaitMessageVisible)
                {
                    return true;
                }
                if (DatabaseConnection.LoadingMessage != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// This and the next two properties read DatabaseConnection.CurrentStored rather than
        /// Current.
        /// </summary>
        public string ServerName
        {
            get
            {
                if (DatabaseConnection.CurrentStored != null)
                {
                    return DatabaseConnection.CurrentStored.ServerDisplayName;
                }
                return null;
            }
        }
        public string DatabaseName
        {
            get
            {
                if (DatabaseConnection.CurrentStored != null)
                {
                    return DatabaseConnection.CurrentStored.DatabaseDisplayName;
                }
                return null;
            }
        }
        public string UserName
        {
            get
            {
                if (DatabaseConnection.CurrentStored != null)
                {
                    return DatabaseConnection.CurrentStored.LoginText;
                }
                return null;
            }
        }
        /// <summary>
        /// This and the next three counts return 0 until a structure is loaded.
        /// </summary>
        public int TableCount
        {
            get
            {
                if (DatabaseConnection.CurrentStructure != null)
                {
                    return DatabaseConnection.CurrentStructure.Tables.Count;
                }
                return 0;
            }
        }
        public int ViewCount
        {
            get
            {
                if (DatabaseConnection.CurrentStructure != null)
                {
                    return DatabaseConnection.CurrentStructure.Views.Count;
                }
                return 0;
            }
        }
        public int ProcedureCount
        {
            get
            {
                if (DatabaseConnection.CurrentStructure != null)
                {
                    return DatabaseConnection.CurrentStructure.StoredProcedures.Count;
                }
                return 0;
            }
        }
        public int FunctionCount
        {
            get
            {
                if (DatabaseConnection.CurrentStructure != null)
                {
                    return DatabaseConnection.CurrentStructure.Functions.Count;
                }
                return 0;
            }
        }

        /// <summary>
        /// Warnings count as errors here as well, which switches the status bar colours below.
        /// </summary>
        public bool IsErrorStatus
        {
            get
            {
                if (DatabaseConnection.Current != null)
                {
                    return DatabaseConnection.Current.IsError || DatabaseConnection.Current.IsWarning;
                }
                return false;
            }
        }

        public string StatusBarForeground
        {
            get
            {
                if (IsErrorStatus)
                    return "#FFFFFF";
                return "#000000";
            }
        }

        /// <summary>
        /// With an error or warning, the background is black and the text white. Otherwise it takes
        /// the current risk level's colour, or a fixed fallback colour when there is no risk level.
        /// </summary>
        public string StatusBarBackground
        {
            get
            {
                if (IsErrorStatus)
                    return "#000000";
                return DatabaseConnection.CurrentRiskLevel?.Color ?? ("#CCCCCC");
            }
        }

        /// <summary>
        /// No project gives null. A temporary workspace gives its own name. Otherwise the name
        /// stored in the project cache is used, with WorkspaceProjectItem.DefaultWorkspaceName when
        /// that is empty. The setter stores into the project cache and is ignored without a
        /// project.
        /// </summary>
        public string CurrentWorkspaceName
        {
            get
            {
                if (DbProject == null)
                    return null;

                if (_tempWorkspace != null)
                    return _tempWorkspace.WorkspaceName;

                string workspaceName = DbProject.KeyValueCache.CurrentWorkspaceName;
                if (string.IsNullOrEmpty(workspaceName))
                    return WorkspaceProjectItem.DefaultWorkspaceName;
                return workspaceName;
            }
            set
            {
                if (DbProject == null)
                    return;
                DbProject.KeyValueCache.CurrentWorkspaceName = value;
                NotifyChanged("CurrentWorkspaceName");
                NotifyChanged("WorkspaceImage");
            }
        }

        public string WorkspaceImage
        {
            get
            {
                if (IsTemporaryWorkspace)
                    return "/Images/temporary_workspace_small.png";
                return "/Images/layoutsmall.png";
            }
        }

        /// <summary>
        /// Raises change notifications for every status-bar property, since they all derive from
        /// shared connection and wait-message state rather than from fields of this class.
        /// </summary>
        public void NotifyChangedStatus()
        {
            NotifyChanged("StatusImage");
            NotifyChanged("StatusText");
            NotifyChanged("ShowBusyIndicator");

            NotifyChanged("ServerName");
            NotifyChanged("DatabaseName");
            NotifyChanged("UserName");
            NotifyChanged("TableCount");
            NotifyChanged("ViewCount");
            NotifyChanged("ProcedureCount");
            NotifyChanged("FunctionCount");

            NotifyChanged("StatusBarBackground");
            NotifyChanged("StatusBarForeground");
            NotifyChanged("CurrentWorkspaceName");
            NotifyChanged("WorkspaceImage");
            NotifyChanged("IsErrorStatus");
            NotifyChanged("StatusTextToolTip");
            NotifyChanged("CurrentDatabaseIsInProject");
            NotifyChanged("CurrentDatabaseType");
            NotifyChanged("IsConnected");
        }

        /// <summary>
        /// Pushing or popping a wait message changes StatusText and ShowBusyIndicator, so the whole
        /// status bar is refreshed.
        /// </summary>
        protected override void WaitMessageChanged()
        {
            NotifyChangedStatus();
        }

        public string VersionInfoText
        {
            get
            {
                return _versionInfoText;
            }
        }

        public bool CheckVersionStatusVisible
        {
            get
            {
                return _checkVersionStatusVisible;
            }
        }

        public bool DownloadButtonVisible
        {
            get
            {
                return _downloadButtonVisible;
            }
        }

        public bool InstallButtonVisible
        {
            get
            {
                return _installButtonVisible;
            }
        }

        /// <summary>
        /// Install takes precedence over download, and the check-status text appears only when
        /// neither button does. Example: downloadAvailable and installAvailable both true give
        /// install shown, download hidden, check hidden. The notifications are queued through the
        /// application dispatcher at idle priority rather than raised in this call.
        /// </summary>
        public void SendVersionStatus(string message, bool downloadAvailable, bool installAvailable)
        {
            _versionInfoText = message;
            _installButtonVisible = installAvailable;
            _downloadButtonVisible = !_installButtonVisible & downloadAvailable;
            _checkVersionStatusVisible = !_installButtonVisible && !_downloadButtonVisible;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)NotifyChangedVersion);
        }

        private void NotifyChangedVersion()
        {
            NotifyChanged("VersionInfoText");
            NotifyChanged("CheckVersionStatusVisible");
            NotifyChanged("DownloadButtonVisible");
            NotifyChanged("InstallButtonVisible");
        }

        /// <summary>
        /// These commands are all created once in InitializeCommands, called from the constructor.
        /// </summary>
        public ICommand ChangeSkinCommand { get; private set; }
        public ICommand RefreshOrExecuteCommand { get; private set; }
        public ICommand HelpCommand { get; private set; }
        public ICommand QuickSearchCommand { get; private set; }
        public ICommand RefreshDataCommand { get; private set; }
        public ICommand AddConnectionCommand { get; private set; }
        public ICommand ChooseColumnsCommand { get; private set; }
        public ICommand AddColumnLayoutCommand { get; private set; }
        public ICommand RemoveColumnLayoutCommand { get; private set; }
        public ICommand SaveTextFileCommand { get; private set; }
        public ICommand SaveAsTextFileCommand { get; private set; }
        public ICommand RemoveTextFileCommand { get; private set; }
        public ICommand SaveOrSaveAsTextFileCommand { get; private set; }
        public ICommand NewSqlWindowCommand { get; private set; }
        public ICommand NewDiagramCommand { get; private set; }
        public ICommand ExecuteQueryCommand { get; private set; }
        public ICommand ExecuteDesignerQueryCommand { get; private set; }
        public ICommand ExecuteJobCommand { get; private set; }
        public ICommand ExecuteSyncCommand { get; private set; }
        public ICommand ExecuteRelatedDataSyncCommand { get; private set; }
        public ICommand NewDialogCommand { get; private set; }
        public ICommand SaveFileCommand { get; private set; }
        public ICommand EditTableDataSqlCommand { get; private set; }
        public ICommand CloseProjectCommand { get; private set; }
        public ICommand SaveProjectAsCommand { get; private set; }
        public ICommand SaveChangeSetCommand { get; private set; }
        public ICommand SaveTableStructureCommand { get; private set; }
        public ICommand ShowToolWindowCommand { get; private set; }
        public ICommand RefreshStructureCommand { get; private set; }
        public ICommand SearchTablesCommand { get; private set; }
        public ICommand OpenSqlDefinitionCommand { get; private set; }
        public ICommand RemoveProjectFromHistoryCommand { get; private set; }
        public ICommand OpenProjectInNewWindowCommand { get; private set; }
        public ICommand ShowOptionsCommand { get; private set; }
        public ICommand NewObjectCommand { get; private set; }
        public ICommand RefreshModelCommand { get; private set; }
        public ICommand QuickRefreshCommand { get; private set; }
        public ICommand ReloadProjectCommand { get; private set; }
        public ICommand AboutBoxCommand { get; private set; }
        public ICommand KeyboardShortcutsCommand { get; private set; }
        public ICommand DataSynchronizationWizardCommand { get; private set; }
        public ICommand OpenWebCommand { get; private set; }
        public ICommand InstallNewVersionCommand { get; private set; }
        public ICommand RefreshObjectDesignerCommand { get; private set; }
        public ICommand EditCurrentDatabaseConfigCommand { get; private set; }
        public ICommand IncludeCurrentDbInProjectCommand { get; private set; }
        public ICommand SaveWorkspaceCommand { get; private set; }
        public ICommand CloseAllDocumentsCommand { get; private set; }
        public ICommand CloseAllCommand { get; private set; }
        public ICommand ShowLayoutWizardCommand { get; private set; }
        public ICommand ImportIntoDatabaseCommand { get; private set; }
        public ICommand ExportFromDatabaseCommand { get; private set; }
        public ICommand ImportFileIntoDatabaseCommand { get; private set; }
        public ICommand ImportSqlDumpCommand { get; private set; }
        public ICommand ShowWorkspaceMenuCommand { get; private set; }
        public ICommand ShowDatabaseMenuCommand { get; private set; }
        public ICommand OpenDetailCommand { get; private set; }
        public ICommand OpenDetailDetachedCommand { get; private set; }
        public ICommand ShowDiagnosticWindowCommand { get; private set; }
        public ICommand ShowConnectionErrorCommand { get; private set; }
        public ICommand SwitchDatabaseCommand { get; private set; }
        public ICommand OpenDatabaseInNewWindowCommand { get; private set; }
        public ICommand DisconnectCommand { get; private set; }
        public ICommand EditServerCommand { get; private set; }
        public ICommand RenameServerCommand { get; private set; }
        public ICommand DeleteServerCommand { get; private set; }
        public ICommand OpenProjectFolderCommand { get; private set; }
        public ICommand ConfigureWmsLayersCommand { get; private set; }


        /// <summary>
        /// Creates the commands as RelayCommand(execute, canExecute). Most canExecute checks
        /// require a project and a matching Current*View, which derives from LastActiveDocument, so
        /// a command stays enabled while a tool pane has focus. ActiveDocumentChanged calls
        /// CommandManager.InvalidateRequerySuggested so the checks run again.
        /// </summary>
        private void InitializeCommands()
        {
            ChangeSkinCommand = new RelayCommand(p => StyleManager.ChangeFluentStyle(p.ToString()));

            RefreshDataCommand = new RelayCommand(
                p => CurrentDataView.Redisplay(),
                p => CurrentDataView != null && CurrentDataView.ReloadSupported);

            AddConnectionCommand = new RelayCommand(p => AddNewConnection(), p => DbProject != null);
            // Also needs the "table_layout" licensed feature.
            ChooseColumnsCommand = new RelayCommand(
                p => Dialog.ShowChooseColumnsWindow(CurrentDataView),
                p => CurrentDataView != null && Licensing.HasFeature("table_layout") && CurrentDataView.AllowColumnLayout);
            AddColumnLayoutCommand = new RelayCommand(
                p => DoAddColumnLayoutCommand(),
                p => CurrentDataView != null && CurrentDataView.AllowColumnLayout);
            // Needs a saved layout selected: the placeholder default item has a null Item and
            // cannot be removed.
            RemoveColumnLayoutCommand = new RelayCommand(
                p => DoRemoveColumnLayoutCommand(),
                p => CurrentDataView != null && CurrentColumnLayout != null && CurrentColumnLayout.Item != null && CurrentDataView.AllowColumnLayout);

            NewSqlWindowCommand = new RelayCommand(p => NewSqlWindow(), p => DbProject != null);
            NewDiagramCommand = new RelayCommand(p => NewDiagramWindow(), p => DbProject != null);
            NewDialogCommand = new RelayCommand(p => ShowNewDialog(), p => DbProject != null);

            ExecuteQueryCommand = new RelayCommand(
                p => CurrentSqlView.ExecuteQuery(),
                p => CurrentSqlView != null && CurrentSqlView.ExecuteQueryEnabled());
            ExecuteDesignerQueryCommand = new RelayCommand(
                p => CurrentQueryDesignView.ExecuteQuery(),
                p => CurrentQueryDesignView != null && CurrentQueryDesignView.ExecuteQueryEnabled());
            ExecuteJobCommand = new RelayCommand(
                p => CurrentJobView.ExecuteJob(),
                p => CurrentJobView != null && CurrentJobView.ExecuteJobEnabled());
            ExecuteSyncCommand = new RelayCommand(
                p => CurrentSyncView.ExecuteJob(),
                p => CurrentSyncView != null && CurrentSyncView.ExecuteJobEnabled());
            ExecuteRelatedDataSyncCommand = new RelayCommand(
                p => CurrentRdsView.RunSync(),
                p => CurrentRdsView != null);

            SaveTextFileCommand = new RelayCommand(
                p => CurrentTextView.Save(), p => CurrentTextView != null && CurrentTextView.SaveEnabled());
            SaveAsTextFileCommand = new RelayCommand(
                p => CurrentTextView.SaveAsFile(), p => CurrentTextView != null);
            SaveOrSaveAsTextFileCommand = new RelayCommand(
                p => CurrentTextView.SaveToFile(), p => CurrentTextView != null && CurrentTextView.SaveTextEnabled);
            RemoveTextFileCommand = new RelayCommand(
                p => RemoveTextFileFromProject(), p => CurrentTextView != null && CurrentTextView.ProjectItem != null);

            // Opens a new SQL window with the SQL generated by the current data view.
            EditTableDataSqlCommand = new RelayCommand(
                p => NewSqlWindow(CurrentDataView.GenerateSql()), p => CurrentDataView != null);
            CloseProjectCommand = new RelayCommand(
                p => CloseProject(), p => DbProject != null);
            SaveProjectAsCommand = new RelayCommand(
                p => SaveProjectAs(), p => DbProject != null);
            SaveChangeSetCommand = new RelayCommand(
                p => CurrentChangeSetClientView.SaveChangeSet(), p => CurrentChangeSetClientView != null && CurrentChangeSetClientView.HasChanges());
            SaveTableStructureCommand = new RelayCommand(
                p => CurrentStructureView.Save(), p => CurrentStructureView != null);
            ShowToolWindowCommand = new RelayCommand(
                p => ShowToolWindow(p), p => DbProject != null);
            RemoveProjectFromHistoryCommand = new RelayCommand(
                p => RemoveProjectFromHistory(p.ToString()));
            OpenProjectInNewWindowCommand = new RelayCommand(
                p => OpenProjectInNewWindow(p.ToString()));
            // SafeToString accepts a null parameter, in which case ShowOptions gets no start page.
            ShowOptionsCommand = new RelayCommand(
                p => ShowOptions(p.SafeToString()));
            RefreshObjectDesignerCommand = new RelayCommand(
                p => CurrentWidgetDesigner.RefreshPreview(), p => CurrentWidgetDesigner != null);
            // A null parameter passes a null topic to the help system.
            HelpCommand = new RelayCommand(p => OpenHelp(p?.ToString()));
            QuickSearchCommand = new RelayCommand(p => ShowQuickSearch());
            NewObjectCommand = new RelayCommand(p => NewObject(p.ToString()), p => DbProject != null);
            RefreshModelCommand = new RelayCommand(p => RefreshModel(), p => DbProject != null && CurrentConnection != null);
            QuickRefreshCommand = new RelayCommand(p => QuickRefresh(), p => DbProject != null && CurrentConnection != null);
            ReloadProjectCommand = new RelayCommand(p => UpdateProject(), p => DbProject != null);
            AboutBoxCommand = new RelayCommand(p => Dialog.ShowAboutWindow(new AboutWindowViewModel()));
            // Opens the keyboard reference page from the docs directory through the shell's
            // default handler.
            KeyboardShortcutsCommand = new RelayCommand(p => Process.Start(new ProcessStartInfo(Path.Combine(Directories.DocsDirectory, "keyboard.html")) { UseShellExecute = true }));
            DataSynchronizationWizardCommand = new RelayCommand(p => DataSynchronizationWizard());
            // The command parameter is handed to the shell as-is.
            OpenWebCommand = new RelayCommand(p => Process.Start(new ProcessStartInfo(p.ToString()) { UseShellExecute = true }));
            InstallNewVersionCommand = new RelayCommand(x => CheckAutoUpdate.InstallNewVersion());
            // Editing applies only to a connection stored in the project, and including applies
            // only to an on-the-fly one, so at most one of the two is enabled at a time.
            EditCurrentDatabaseConfigCommand = new RelayCommand(p => EditCurrentDatabaseConfig(), p => DbProject != null && CurrentConnection != null && !CurrentConnection.IsOnTheFly);
            IncludeCurrentDbInProjectCommand = new RelayCommand(p => IncludeCurrentDbInProject(), p => DbProject != null && CurrentConnection != null && CurrentConnection.IsOnTheFly);
            SaveWorkspaceCommand = new RelayCommand(p => SaveWorkspace(), p => DbProject != null && Licensing.HasFeature("workspaces"));
            CloseAllDocumentsCommand = new RelayCommand(p => CloseAllDocuments(), p => AllDocuments.Any());
            CloseAllCommand = new RelayCommand(p => CloseAll(), p => Documents.Any());
            ShowLayoutWizardCommand = new RelayCommand(p => ShowLayoutWizard(), p => DbProject != null);

            // Bundles the per-document run commands into one MultiCommand; how it picks among them
            // is defined by MultiCommand.
            RefreshOrExecuteCommand = new MultiCommand(RefreshObjectDesignerCommand, RefreshDataCommand, ExecuteQueryCommand,
                ExecuteJobCommand, ExecuteDesignerQueryCommand, ExecuteSyncCommand, ExecuteRelatedDataSyncCommand);

            // Bundles the save commands for text files, change sets and table structures.
            SaveFileCommand = new MultiCommand(SaveTextFileCommand, SaveChangeSetCommand, SaveTableStructureCommand, SaveAsTextFileCommand);
            ImportIntoDatabaseCommand = new RelayCommand(p => ImportIntoDatabase(), p => DbProject != null);
            ExportFromDatabaseCommand = new RelayCommand(p => ExportFromDatabase(), p => DbProject != null);
            ImportFileIntoDatabaseCommand = new RelayCommand(p => ImportFileIntoDatabase(), p => DbProject != null);
            ImportSqlDumpCommand = new RelayCommand(p => ImportSqlDump(), p => DbProject != null);
            // The parameter must be the Control the menu is placed against.
            ShowWorkspaceMenuCommand = new RelayCommand(p => ShowWorkspaceMenu((Control)p));
            ShowDatabaseMenuCommand = new RelayCommand(p => ShowDatabaseMenu((Control)p));
            // The parameter must be a WidgetMinerBase.
            OpenDetailCommand = new RelayCommand(x => ((WidgetMinerBase)x).OpenDetail());
            OpenDetailDetachedCommand = new RelayCommand(x => ((WidgetMinerBase)x).OpenDetailDetached());

            ShowDiagnosticWindowCommand = new RelayCommand(p => ShowDiagnosticWindow());
            // Enabled only while the current connection reports an error message.
            ShowConnectionErrorCommand = new RelayCommand(
                p => Dialog.ShowError(DatabaseConnection.Current.GetErrorMessage(), DatabaseConnection.Current.GetErrorDetail()),
                p => DatabaseConnection.Current != null && DatabaseConnection.Current.GetErrorMessage() != null);
            // The parameter must be a DatabaseProjectItem.
            SwitchDatabaseCommand = new RelayCommand(p => SwitchDatabase((DatabaseProjectItem)p));
            OpenDatabaseInNewWindowCommand = new RelayCommand(p => OpenDatabaseInNewWindow((DatabaseProjectItem)p));
            DisconnectCommand = new RelayCommand(p => Disconnect(), p => CurrentConnection != null);
            // The parameter must be a ServerProjectItem; each execution wraps it in a fresh
            // ServerAppObject.
            EditServerCommand = new RelayCommand(p => new ServerAppObject((ServerProjectItem)p).EditConnection(), p => p != null);
            RenameServerCommand = new RelayCommand(p => new ServerAppObject((ServerProjectItem)p).Rename(), p => p != null);
            DeleteServerCommand = new RelayCommand(p => new ServerAppObject((ServerProjectItem)p).Delete(), p => p != null);
            OpenProjectFolderCommand = new RelayCommand(p => OpenProjectFolder(), p => DbProject != null);
            ConfigureWmsLayersCommand = new RelayCommand(p => ShowOptions("WmsLayers"), p => Licensing.HasFeature("wms_layers"));
        }

        /// <summary>
        /// Stops at the licence check. The synchronization is created only if the wizard is
        /// confirmed.
        /// </summary>
        private void DataSynchronizationWizard()
        {
            if (!Licensing.CheckFeature("related_data_sync", "Feature: Data synchronization"))
            {
                return;
            }
            DataSynchronizationWizardModel dlgmdl = new DataSynchronizationWizardModel();
            if (Dialog.ShowDataSynchronizationWizard(dlgmdl))
            {
                dlgmdl.CreateSynchronization();
            }
        }

        void OpenProjectFolder()
        {
            Process.Start(new ProcessStartInfo(DbProject.ProjectFolder) { UseShellExecute = true });
        }

        /// <summary>
        /// Closes the server search before switching to the chosen database.
        /// </summary>
        private void SwitchDatabase(DatabaseProjectItem database)
        {
            Messenger.Default.Send(new CloseSearchInServer());
            DatabaseConnection.Switch(database);
        }

        private void OpenDatabaseInNewWindow(DatabaseProjectItem database)
        {
            Messenger.Default.Send(new CloseSearchInServer());
            new DatabaseAppObject(database).OpenInNewWindow();
        }

        /// <summary>
        /// Assigning null to CurrentConnection calls DatabaseConnection.Switch(null).
        /// </summary>
        void Disconnect()
        {
            CurrentConnection = null;
        }

        private void ShowDiagnosticWindow()
        {
            Dialog.ShowDiagnosticsWindow();
        }

        /// <summary>
        /// Lists every workspace in a context menu above the control; clicking an entry loads it
        /// through WorkspaceAppObject. A single separator goes before the first non-predefined
        /// workspace. Example: predefined P1, P2 then user U1 give P1, P2, separator, U1; a list
        /// that starts with a user workspace gets the separator at the top.
        /// </summary>
        private void ShowWorkspaceMenu(Control control)
        {
            var menu = new ContextMenu();

            var workspaces = WorkspaceProjectItem.GetWorkspaces();
            bool separatorShown = false;
            foreach (var wspace in workspaces)
            {
                if (!separatorShown && !wspace.IsPredefinedWorkspace)
                {
                    menu.Items.Add(new Separator());
                    separatorShown = true;
                }
                var item2 = new MenuItem
                {
                    Header = wspace.DisplayName
                };
                item2.Click += (sender, e) =>
                {
                    new WorkspaceAppObject(wspace).LoadWorkspace();
                };
                menu.Items.Add(item2);
            }

            menu.PlacementTarget = control;
            menu.Placement = PlacementMode.Top;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Lists the opened connections above the control; clicking an entry switches to that
        /// connection.
        /// </summary>
        private void ShowDatabaseMenu(Control control)
        {
            var menu = new ContextMenu();
            foreach (var conn in DatabaseConnection.GetOpenedConnections())
            {
                var item2 = new MenuItem
                {
                    Header = new TextBlock { Text = conn.Item.UserFriendlyName }
                };
                item2.Click += (sender, e) =>
                {
                    DatabaseConnection.Switch(conn.Item);
                };
                menu.Items.Add(item2);
            }
            menu.PlacementTarget = control;
            menu.Placement = PlacementMode.Top;
            menu.IsOpen = true;
        }

        private void ExportFromDatabase()
        {
            // Opens the transfer wizard with the database already chosen as source.
            DataTransferStep.ShowImportExport((step) =>
            {
                step.ChooseSource<DatabaseDataTransferTablespace>();
                return true;
            });
        }

        private void ImportIntoDatabase()
        {
            // Opens the transfer wizard with the database already chosen as target.
            DataTransferStep.ShowImportExport((step) =>
            {
                step.ChooseTarget<DatabaseDataTransferTablespace>();
                return true;
            });
        }

        /// <summary>
        /// Several files can be picked; the first file's extension decides the format for all of
        /// them.
        /// </summary>
        private void ImportFileIntoDatabase()
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = GetDataFilesFilter();
            dlg.Multiselect = true;

            if (dlg.ShowDialog() == true)
            {
                ImportDialogForDataFiles(dlg.FileNames);
            }
        }

        /// <summary>
        /// Pairs of label and pattern separated by '|'. DoOpenFile appends this string to its own
        /// filter, which shifts the indexes of the entries that follow.
        /// </summary>
        public string GetDataFilesFilter()
        {
            return "Comma separated file (.csv)|*.csv|" +
                "MS Excel files (*.xlsx)|*.xlsx|" +
                "dBase file (.dbf)|*.dbf|" +
                "XML files (*.xml)|*.xml|" +
                "Shape files (*.shp)|*.shp";
        }

        /// <summary>
        /// Expects a lower-cased extension with its dot. ".shp" is not included here; OpenFile
        /// handles it as a shape file.
        /// </summary>
        bool IsDataFileExtension(string ext)
        {
            return
                ext == ".dbf" ||
                ext == ".csv" ||
                ext == ".xlsx" ||
                ext == ".xml"
                ;
        }

        /// <summary>
        /// Opens the transfer wizard with the database as target and a file source chosen by the
        /// first file's extension. Every file is then added to that source. Returning false from
        /// the callback reports an extension with no matching source.
        /// </summary>
        void ImportDialogForDataFiles(string[] files)
        {
            if (!files.Any())
            {
                return;
            }
            // Only the first file's extension is checked; every file is assumed to share that
            // format.
            var ext = Path.GetExtension(files[0]);

            if (ext == null)
            {
                return;
            }
            ext = ext.ToLower();

            DataTransferStep.ShowImportExport((step) =>
            {
                step.ChooseTarget<DatabaseDataTransferTablespace>();

                FileSourceTablespaceModel store = null;
                if (ext == ".csv")
                    store = step.ChooseSource<CsvFileSourceTablespace>();
                if (ext == ".dbf")
                    store = step.ChooseSource<DbfFileSourceTablespace>();
                if (ext == ".xlsx")
                    store = step.ChooseSource<ExcelSourceTablespace>();
                if (ext == ".shp")
                    store = step.ChooseSource<ShpSourceTablespace>();
                if (ext == ".xml")
                    store = step.ChooseSource<XmlSourceTablespace>();

                if (store == null)
                {
                    Dialog.Error("DBSH-00000 File extension not associated with any data format:" + ext);
                    return false;
                }
                foreach (var file in files)
                {
                    store.Files.Add(new FileSourceItem(store)
                    {
                        FileName = file
                    });
                    store.OnAddedFile();
                }
                return true;
            });
        }
        /// <summary>
        /// Creates a local database project item named after the first file, adds it to the
        /// project, reloads the local database lists and opens a view model that imports the files.
        /// DeleteOnClose is set on that view model. Expects at least one file.
        /// </summary>
        void OpenDataFiles(string[] files)
        {
            var localDb = new LocalDbProjectItem(DatabaseProject.Instance);
            localDb.NameComponent = Path.GetFileNameWithoutExtension(files[0]);
            DatabaseProject.Instance.AddProjectItem(localDb);
            ReloadProjectItemLists<LocalDbProjectItem>();

            var model = new LocalDbViewModel(localDb);
            model.DeleteOnClose = true;
            model.AddDataFromFiles(files);
            OpenDocumentModel(model);
        }

        private void ShowLayoutWizard()
        {
            var model = new LayoutWizardModel();
            Dialog.LayoutWizard(model);
        }

        /// <summary>
        /// Reloads the project from disk, then refreshes project lists, favorites and the
        /// connection list, and finally reanalyses portable views in the background.
        /// </summary>
        private async void UpdateProject()
        {

            DbProject.UpdateProject();
            ReloadAllProjectItemLists();
            ReloadFavorites();
            Messenger.Default.Send(new ConnectionListChanged());
            await RefreshPortableViewsStructureAsync();
        }

        private void SaveWorkspace()
        {
            var model = new WorkspaceDialogModel();
            if (Dialog.SaveWorkspace(model))
            {
                model.Save();
            }
        }

        private void IncludeCurrentDbInProject()
        {
            DatabaseProject.Instance.AddDatabaseConnection(CurrentConnection);
        }

        private void EditCurrentDatabaseConfig()
        {
            var item = new DatabaseAppObject(CurrentConnection);
            item.EditConnection();
        }

        /// <summary>
        /// Requests analysis of the current connection with false; RefreshModel below first
        /// refreshes all server databases and passes true.
        /// </summary>
        private void QuickRefresh()
        {
            DatabaseConnection.Current.RequestAnalysis(false);
        }

        private void RefreshModel()
        {
            ServerConnection.RefreshAllDatabases();
            DatabaseConnection.Current.RequestAnalysis(true);
        }

        /// <summary>
        /// Expects a registered new-item entry with this addon id: Find returns null otherwise and
        /// the Create call throws.
        /// </summary>
        public void NewObject(string addonId)
        {
            ModuleManager.Instance.NewDialogItems.Find(x => x.AddonId == addonId).Create();
        }

        private void ShowQuickSearch()
        {
            ShowToolWindow("tables");
            Messenger.Default.Send(new FocusQuickSearchMessage());
        }

        private void OpenHelp(string topic)
        {
            HelpSystem.OpenHelp(topic);
        }

        /// <summary>
        /// The import step asks for files first; the job window opens only when files were chosen,
        /// with the step list hidden.
        /// </summary>
        private void ImportSqlDump()
        {
            var jobModel = new JobViewModel();
            var step = new ImportSqlDumpStep(jobModel);
            if (step.AddFiles())
            {
                jobModel.Steps.Add(step);
                jobModel.CurrentStep = step;
                jobModel.StepListVisible = false;
                NewJobWindow(jobModel);
            }
        }

        /// <summary>
        /// Saved immediately and also raises SelectedCopyCommandName, which depends on it.
        /// </summary>
        public string SelectedCopyCommandId
        {
            get
            {
                return DataGridSettings.Default.SelectedCopyCommandId;
            }
            set
            {
                DataGridSettings.Default.SelectedCopyCommandId = value;
                DataGridSettings.Default.Save();
                NotifyChanged("SelectedCopyCommandId");
                NotifyChanged("SelectedCopyCommandName");
            }
        }

        /// <summary>
        /// Maps the stored id to its menu label; any other id, including null, shows the plain
        /// "Copy".
        /// </summary>
        public string SelectedCopyCommandName
        {
            get
            {
                switch (SelectedCopyCommandId)
                {
                    case "without_headers":
                        return "Copy without headers";
                    case "with_headers":
                        return "Copy with headers";
                    case "csv_comma":
                        return "Copy as CSV - comma separator";
                    case "csv_semicolor":
                        return "Copy as CSV - semicolor separator";
                    case "html_table":
                        return "Copy as HTML table";
                }
                return "Copy";
            }
        }

        /// <summary>
        /// Like the other Current*View properties, it is null without a project and otherwise is
        /// LastActiveDocument when that has the expected type.
        /// </summary>
        public SqlViewModel CurrentSqlView
        {
            get
            {
                if (DbProject == null)
                {
                    return null;
                }
                return LastActiveDocument as SqlViewModel;
            }
        }

        public LocalDbViewModel CurrentLocalDbView
        {
            get
            {
                if (DbProject == null)
                {
                    return null;
                }
                return LastActiveDocument as LocalDbViewModel;
            }
        }

        public QueryDesignViewModel CurrentQueryDesignView
        {
            get
            {
                if (DbProject == null)
                {
                    return null;
                }
                var res = LastActiveDocument as QueryDesignViewModel;
                if (res != null) return res;
                return null;
            }
        }

        public DbshViewModel CurrentJobView
        {
            get
            {
                if (DbProject == null)
                {
                    return null;
                }
                return LastActiveDocument as DbshViewModel;
            }
        }

        public ModelSyncViewModel CurrentSyncView
        {
            get
            {
                if (DbProject == null)
                {
                    return null;
                }
                return LastActiveDocument as ModelSyncViewModel;
            }
        }

        public RelatedDataSyncViewModel CurrentRdsView
        {
            get
            {
                if (DbProject == null)
                {
                    return null;
                }
                return LastActiveDocument as RelatedDataSyncViewModel;
            }
        }

        public TextFileViewModel CurrentTextView
        {
            get
            {
                if (DbProject == null)
                {
                    return null;
                }
                return LastActiveDocument as TextFileViewModel;
            }
        }

        public WidgetDesignerModel CurrentWidgetDesigner
        {
            get
            {
                if (DbProject == null)
                {
                    return null;
                }
                return LastActiveDocument as WidgetDesignerModel;
            }
        }

        /// <summary>
        /// Points the model at the project item's file, marks packaged content read-only, and
        /// returns an existing document when ReuseContent allows it. Otherwise it loads and opens
        /// the model and focuses the editor at idle priority. The returned value is null when the
        /// model is not a TextDocumentViewModel.
        /// </summary>
        public TextFileViewModel OpenContentProjectItem(ContentBasedProjectItem item, TextFileViewModel model)
        {
            var textModel = model as TextDocumentViewModel;
            model.FileName = item.FullPath;
            model.ProjectItem = item;
            model.IsReadOnly = item.IsPackageContent;

            // Reuse is checked before Load here, so a reused document never reads the file a
            // second time.
            var doc = ReuseContent(model);
            if (doc != null)
                return doc as TextFileViewModel;

            model.Load();
            OpenDocumentModel(model);
            if (textModel != null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)textModel.FocusEditor);
            }

            return textModel;
        }

        public void OpenContentFile<TModel>(string fileName)
            where TModel : TextFileViewModel, new()
        {
            var model = new TModel();
            OpenContentFile(model, fileName);
        }

        /// <summary>
        /// Opens a file into the given model. Files under the packages directory are read-only. The
        /// model is loaded first and only then checked for reuse. A new document goes into both
        /// lists and is activated without changing the connection, and its editor is focused at
        /// idle.
        /// </summary>
        public TextFileViewModel OpenContentFile(TextFileViewModel model, string fileName)
        {
            if (IOTool.FileIsInDirectory(fileName, Directories.PackagesDirectory))
            {
                model.IsReadOnly = true;
            }
            model.FileName = fileName;
            model.Load();
            var rmodel = ReuseContent(model);
            if (rmodel != null)
                return rmodel as TextFileViewModel;

            AllDocuments.Add(model);
            Documents.Add(model);
            SwitchDocoument(model, false);
            var textModel = model as TextDocumentViewModel;
            if (textModel != null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)textModel.FocusEditor);
            }
            return textModel;
        }

        /// <summary>
        /// After confirmation, removes the project item, refreshes that model's project-item lists
        /// and closes the document. For an SQL document, portable views are reloaded too, since its
        /// script may have been one.
        /// </summary>
        void RemoveTextFileFromProject()
        {
            if (!Dialog.Confirm($"Really delete project item {CurrentTextView.ProjectItem.Name}?"))
                return;
            DatabaseProject.Instance.RemoveProjectItem(CurrentTextView.ProjectItem);
            CurrentTextView.ReloadProjectItemsViewModel();
            if (CurrentTextView is SqlViewModel)
            {
                ReloadPortableViews();
            }
            // Removing the document from AllDocuments triggers Close through the handler set up in
            // InitializeContent.
            ClosedDocument(CurrentTextView);
        }

        /// <summary>
        /// Shared opener for new editor documents. It assigns a generated name, sets the initial
        /// text, optionally reuses a matching document, adds the model to both lists, then
        /// activates it and focuses the editor through two idle-priority dispatcher calls.
        /// </summary>
        void NewEditorWindow(TextFileViewModel model, string initText, bool allowReuse = false)
        {
            var tmodel = model as TextDocumentViewModel;
            model.InitializeGeneratedName();
            if (initText != null)
            {
                model.SetEditorText(initText);
            }
            if (allowReuse)
            {
                var doc = ReuseContent(model);
                if (doc != null)
                {
                    return;
                }
            }
            AllDocuments.Add(model);
            Documents.Add(model);
            // Activation is deferred to idle priority and never changes the connection
            // (switchDatabase false).
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(()=>
            SwitchDocoument(model, false)));
            if (tmodel != null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(()=>tmodel.FocusEditor()));
            }
        }

        public void NewTableEditor()
        {
            var model = new TableEditorViewModel();
            OpenDocumentModel(model);
        }

        /// <summary>
        /// A local database view comes first, then the SQL view's single database, then the query
        /// designer's; otherwise null.
        /// </summary>
        public DatabaseConnectionBase CurrentSingleDatabase
        {
            get
            {
                if (CurrentLocalDbView != null)
                    return CurrentLocalDbView.LocalDb;
                if (CurrentSqlView != null)
                    return CurrentSqlView.SingleDatabase;
                if (CurrentQueryDesignView != null)
                    return CurrentQueryDesignView.SingleDatabase;
                return null;
            }
        }

        /// <summary>
        /// With no text, no connection and no server mode, the window is set up for the single
        /// database passed in (possibly null). Otherwise it is bound to the given connection or the
        /// current one. When the licence refuses another document, the model is returned without
        /// being opened or executed.
        /// </summary>
        public SqlViewModel NewSqlWindow(string initSqlText = null,
            DatabaseProjectItem connection = null, bool isServerConnectionMode = false,
            DatabaseConnectionBase singleDb = null, bool skipConfirmDialog = true, bool executeOnOpen = false)
        {
            var model = new SqlViewModel();
            if (initSqlText == null && connection == null && !isServerConnectionMode )
            {
                model.InitializeSingleDb(singleDb, skipConfirmDialog);
            }
            else
            {
                model.RelatedConnection = connection ?? DatabaseConnection.CurrentItem;
                model.IsServerConnectionMode = isServerConnectionMode;
            }
            // The licence limit is checked against the number of shown documents, not all open
            // ones.
            if (Licensing.AllowAddDocument(Documents.Count))
            {
                NewEditorWindow(model, initSqlText);
                if(executeOnOpen)
                {
                    model.ExecuteQuery();
                }
            }            
            return model;
        }

        public void NewDiagramWindow(DiagramViewModel model, string initDiagramText = null)
        {
            if (!Licensing.AllowAddDocument(Documents.Count))
            {
                return;
            }
            NewEditorWindow(model, initDiagramText);
        }
        /// <summary>
        /// A new model bound to the single database (passed in, or CurrentSingleDatabase) is
        /// created only when no model was supplied; otherwise the given model or a plain new one
        /// opens.
        /// </summary>
        public void NewQueryDesignerWindow(QueryDesignViewModel model = null, DatabaseConnectionBase singleDb = null, bool skipConfirmDialog = false)
        {
            if (singleDb == null)
                singleDb = CurrentSingleDatabase;
            if (singleDb != null && model == null)
            {
                model = new QueryDesignViewModel();
                model.InitializeSingleDb(singleDb, skipConfirmDialog);
            }

            NewEditorWindow(model ?? new QueryDesignViewModel(), null);
        }

        public void NewLocalDbWindow()
        {
            if (!Licensing.AllowAddDocument(Documents.Count))
            {
                return;
            }
            LocalDbViewModel.ChooseLocalDbTarget();
        }

        public void NewChangeSetWindow(string initText = null)
        {
            NewEditorWindow(new ChangeSetEditorViewModel(), initText);
        }

        /// <summary>
        /// Serializes the change set's properties into a "ChangeSet" XML document and opens the
        /// resulting text in a change-set editor.
        /// </summary>
        public void NewChangeSetWindow(DbShell.Driver.Common.ChangeSet.ChangeSetModel changeSet)
        {
            var xd = XmlTool.CreateDocument("ChangeSet", false);
            XmlTool.SaveProperties(changeSet, xd.DocumentElement);
            var sw = new StringWriter();
            xd.Save(sw);
            NewChangeSetWindow(sw.ToString());
        }

        public void NewDiagramWindow(string initDiagramText = null)
        {
            NewDiagramWindow(new DiagramViewModel(), initDiagramText);
        }

        public void NewRelatedDataSyncWindow(string initRdsText = null, RelatedDataSyncViewModel model = null, bool allowReuse = false)
        {
            if (model == null)
                model = new RelatedDataSyncViewModel();
            NewEditorWindow(model, initRdsText, allowReuse);
        }

        public void NewDbShellWindow(string initJobText = null)
        {
            if (!Licensing.AllowAddDocument(Documents.Count))
            {
                return;
            }
            NewEditorWindow(new DbshViewModel(), initJobText);
        }


        public void NewJobWindow(JobViewModel model = null)
        {
            if (!Licensing.AllowAddDocument(Documents.Count))
            {
                return;
            }
            NewEditorWindow(model ?? new JobViewModel(), null);
        }

        public void NewMapWindow(MapViewModel model = null)
        {
            if (!Licensing.AllowAddDocument(Documents.Count))
            {
                return;
            }
            NewEditorWindow(model ?? new MapViewModel(), null);
        }

        /// <summary>
        /// Without a target, the designer targets the current database through
        /// UserWidgetTarget.FromDatabase.
        /// </summary>
        public WidgetDesignerModel NewWidgetDesignerWindow(UserWidgetTarget target = null, string initSql = null)
        {
            var model = new WidgetDesignerModel();
            model.Target = target ?? UserWidgetTarget.FromDatabase();
            NewEditorWindow(model, initSql);
            return model;
        }

        public void NewModelSyncWindow(ModelSyncViewModel model)
        {
            model.InitializeGeneratedName();
            OpenDocumentModel(model);
        }

        private void ShowNewDialog()
        {
            var model = new NewDialogModel();
            if (Dialog.NewDialog(model))
            {
                if (model.SelectedItem != null)
                {
                    model.SelectedItem.Create();
                }
            }
        }

        /// <summary>
        /// Created on first access. _instance is assigned before OnCreated runs, so code in
        /// OnCreated that reads Instance gets this object rather than creating a second one.
        /// </summary>
        public static MainWindowModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MainWindowModel();
                    _instance.OnCreated();
                }
                return _instance;
            }
        }

        public StoredConnection NewConnection { get; set; }

        /// <summary>
        /// Runs each tool's OnCreated, then registers modules.
        /// </summary>
        void OnCreated()
        {
            foreach (ToolViewModel v in ToolsByName.Values)
            {
                v.OnCreated();
            }
            ModuleManager.Instance.RegisterModules();
        }

        public bool IsPortableView(SqlScriptProjectItem item)
        {
            return item.AsPortableView != null;
        }

        /// <summary>
        /// Needs the "pview" licence feature, and the portable view must either be analysed already
        /// or not need analysis.
        /// </summary>
        public bool IsValidPortableView(SqlScriptProjectItem item)
        {
            var pview = item.AsPortableView;
            return pview != null && Licensing.HasFeature("pview") && (pview.ResultInfo != null || pview.ShouldBeAnalysed == false) ;
        }

        /// <summary>
        /// On OK the options are saved, modules are registered again, the current connection is
        /// told about the change and SettingsChanged is broadcast. On cancel the model is asked to
        /// Cancel.
        /// </summary>
        public void ShowOptions(string startPage = null)
        {
            var model = new OptionsModel();
            model.StartPage = startPage;
            if (Dialog.ShowOptionsDialog(model))
            {
                model.Save();
                ModuleManager.Instance.RegisterModules();
                if (DatabaseConnection.Current != null)
                {
                    DatabaseConnection.Current.ChangedOptions();
                }
                Messenger.Default.Send(new SettingsChanged());
            }
            else
            {
                model.Cancel();
            }
        }

        public void DispatchAppActivate()
        {
            foreach (var item in Documents)
            {
                item.OnAppActivate();
            }
        }

        /// <summary>
        /// Removes the document from both lists; the AllDocuments removal closes it. Refreshes the
        /// active-document state afterwards.
        /// </summary>
        public void ClosedDocument(object document)
        {
            Documents.Remove((DocumentViewModel)document);
            AllDocuments.Remove((DocumentViewModel)document);
            ActiveDocumentChanged();
        }

        public void ReloadFavorites()
        {
            FavoritesViewModel.ReloadModel();
            Messenger.Default.Send(new ReloadFavorites());
        }

        /// <summary>
        /// Always throws ConnectionSwitchAbort after scheduling an idle-time refresh of the
        /// connection bindings. SwitchDocoument catches this exception and leaves the document
        /// inactive.
        /// </summary>
        public void AbortSwitchConnection()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)DoNotifyChangedConnection);
            throw new ConnectionSwitchAbort();
        }

        private void DoNotifyChangedConnection()
        {
            NotifyChanged("Connections");
            NotifyChanged("CurrentConnection");
        }

        private void RemoveProjectFromHistory(string path)
        {
            if (Dialog.Confirm("Really remove project from history?"))
            {
                ProjectManager.RemoveFromHistory(path);
            }
        }

        /// <summary>
        /// Starts the same executable again with the project path as a quoted --project argument.
        /// </summary>
        private void OpenProjectInNewWindow(string path)
        {
            Process.Start(System.Environment.ProcessPath,
                $"--project \"{path}\"");
        }

        /// <summary>
        /// Shows the connection dialog again for as long as TestFilled rejects the input.
        /// Cancelling returns null; otherwise the server connection is added to the project and
        /// returned.
        /// </summary>
        public static ProjectItemBase AddNewConnection()
        {
            var model = new StoredConnection();
            while (true)
            {
                if (Dialog.ShowConnectionDialog(model))
                {
                    if (!model.TestFilled())
                        continue;
                    return DatabaseProject.Instance.AddServerConnection(model);
                }
                break;
            }
            return null;
        }

        public bool CurrentDatabaseIsInProject
        {
            get
            {
                return CurrentConnection != null && !CurrentConnection.IsOnTheFly;
            }
        }

        public void NotifyChangedActiveDocumentConnectionProperties()
        {
            NotifyChanged("DocumentIsOnForeignDatabase");
            NotifyChanged("DocumentIsOnForeignServer");
            NotifyChanged("ForeignDatabaseDocumentIcon");
            NotifyChanged("ForeignDatabaseName");
            NotifyChanged("ForeignServerName");
        }

        public bool DocumentIsOnForeignDatabase
        {
            get
            {
                return LastActiveDocument?.IsOnForeignConnection ?? false;
            }
        }

        /// <summary>
        /// True only for a document on a foreign connection whose server item differs from the
        /// current connection's server item.
        /// </summary>
        public bool DocumentIsOnForeignServer
        {
            get
            {
                if (LastActiveDocument?.IsOnForeignConnection ?? false)
                {
                    return LastActiveDocument?.RelatedConnection?.ServerItem != DatabaseConnection.CurrentItem?.ServerItem;
                }
                return false;
            }
        }

        public string ForeignDatabaseDocumentIcon
        {
            get
            {
                return LastActiveDocument?.Image;
            }
        }

        public string ForeignDatabaseName
        {
            get
            {
                return LastActiveDocument?.RelatedConnection?.Database;
            }
        }

        public string ForeignServerName
        {
            get
            {
                return LastActiveDocument?.RelatedConnection?.ServerDisplayName;
            }
        }

        public List<DatabaseTypeModel> DatabaseTypes
        {
            get
            {
                return DatabaseTypeModel.Values;
            }
        }

        /// <summary>
        /// A connection outside the project reads as NotInProject, one without a cascaded risk
        /// level as Undefined. The setter, with a null or NotInProject value, removes a project
        /// connection from the project. Any other value first includes an on-the-fly connection,
        /// then sets the risk level whose name equals the value's display text ("Undefined" when
        /// none matches) and saves.
        /// </summary>
        public DatabaseTypeModel CurrentDatabaseType
        {
            get
            {
                if (CurrentDatabaseIsInProject)
                {
                    if (CurrentConnection.RiskLevelObjectCascaded == null)
                        return DatabaseTypeModel.Undefined;
                    return DatabaseTypeModel.FromRiskLevel(CurrentConnection.RiskLevelObjectCascaded);
                }
                return DatabaseTypeModel.NotInProject;
            }
            set
            {
                if (CurrentConnection == null)
                    return;
                if (value == null || value == DatabaseTypeModel.NotInProject)
                {
                    if (!CurrentConnection.IsOnTheFly)
                        DatabaseProject.Instance.RemoveProjectItem(CurrentConnection);
                }
                else
                {
                    if (CurrentConnection.IsOnTheFly)
                    {
                        IncludeCurrentDbInProject();
                    }
                    var riskLevel = ModuleManager.Instance.DatabaseRiskLevels.FirstOrDefault(x => x.Name == value?.DisplayText);
                    CurrentConnection.RiskLevel = riskLevel?.Name ?? "Undefined";
                    DatabaseProject.Instance.SaveProjectItem(CurrentConnection);
                }
                MainWindowModel.Instance.SendMessage(new ConnectionListChanged());
                MainWindowModel.Instance.NotifyChangedStatus();
            }
        }

        /// <summary>
        /// A table data document, or the current table inside a local database document.
        /// </summary>
        private TableDataViewModelBase CurrentDataView
        {
            get
            {
                if (DbProject == null)
                {
                    return null;
                }
                var DataView = LastActiveDocument as TableDataViewModelBase;
                if (DataView != null) return DataView;
                var local = LastActiveDocument as LocalDbViewModel;
                if (local != null)
                    return local.CurrentTableModel;
                return null;
            }
        }

        /// <summary>
        /// A change-set document, or the current table model of a local database document.
        /// </summary>
        private ChangeSetDocumentViewModel CurrentChangeSetClientView
        {
            get
            {
                if (DbProject == null)
                {
                    return null;
                }
                var DataView = LastActiveDocument as ChangeSetDocumentViewModel;
                if (DataView != null) return DataView;
                var local = LastActiveDocument as LocalDbViewModel;
                if (local != null)
                    return local.CurrentTableModel;
                return null;
            }
        }

        private TableEditorViewModel CurrentStructureView
        {
            get
            {
                return LastActiveDocument as TableEditorViewModel;
            }
        }



        /// <summary>
        /// Created on first use. The parameter "asc" sorts ascending (Sort(false)), "desc"
        /// descending (Sort(true)), and "pk" removes the sort; any other value does nothing.
        /// </summary>
        public ICommand SortCommand
        {
            get
            {
                if (_sortCommand == null)
                {
                    _sortCommand = new RelayCommand(p =>
                    {
                        var direction = p.ToString();
                        if (direction == "asc")
                        {
                            CurrentDataView.Sort(false);
                        }
                        else if (direction == "desc")
                        {
                            CurrentDataView.Sort(true);
                        }
                        else if (direction == "pk")
                        {
                            CurrentDataView.Unsort();
                        }
                    }, p =>
                    {
                        return CurrentDataView != null;
                    });
                }
                return _sortCommand;
            }
        }

        /// <summary>
        /// After the layout is removed the list is rebuilt, which selects the table's default or
        /// remembered layout. That selection is set again after ColumnLayouts is announced, in case
        /// the bound list replaced it.
        /// </summary>
        void DoRemoveColumnLayoutCommand()
        {
            if (!Dialog.Confirm("Really remove current column layout?"))
                return;
            DbProject.RemoveProjectItem(CurrentColumnLayout.Item);
            UpdateColumnLayout();
            var cc = CurrentColumnLayout;
            NotifyChanged("ColumnLayouts");
            CurrentColumnLayout = cc;
        }

        /// <summary>
        /// A blank name cancels. The new layout copies the columns of the selected saved layout, if
        /// any, and is selected by matching its Name after the list is rebuilt.
        /// </summary>
        void DoAddColumnLayoutCommand()
        {
            if (CurrentDataView == null)
                return;
            var name = Dialog.InputBox("Please input new column layout name");
            if (string.IsNullOrWhiteSpace(name))
                return;
            var pi = new ColumnLayoutProjectItem(DbProject)
            {
                DisplayName = name,
                TableDataViewName = CurrentDataView.ContentKeyNoConnection,
                IsDefault = false
            };
            if (_selectedColumnLayout != null && _selectedColumnLayout.Item != null)
            {
                pi.ExcludedColumns.AddRange(_selectedColumnLayout.Item.ExcludedColumns);
                pi.IncludedColumns.AddRange(_selectedColumnLayout.Item.IncludedColumns);
                pi.OrderedColumns.AddRange(_selectedColumnLayout.Item.OrderedColumns);
            }
            DbProject.AddProjectItem(pi);
            UpdateColumnLayout();
            CurrentColumnLayout = ColumnLayouts.First(c => c.Item != null && c.Item.Name == pi.Name);
            NotifyChanged("ColumnLayouts");
        }

        /// <summary>
        /// Builds the layout items stored for the table's ContentKeyNoConnection. The default is
        /// the item marked IsDefault, or a placeholder with a null Item inserted at the head of the
        /// list. A remembered selection, keyed by the table's ContentKey, wins when it names one of
        /// the items. Example: layouts "A" (default) and "B" with "B" remembered return "B"; with
        /// nothing remembered they return "A".
        /// </summary>
        ColumnLayoutListItem GetColumnLayoutFor(TableDataViewModelBase table, List<ColumnLayoutListItem> list = null)
        {
            ColumnLayoutListItem def = null;
            var dic = new Dictionary<string, ColumnLayoutListItem>();
            foreach (var pi in DbProject.GetItems<ColumnLayoutProjectItem>())
            {
                if (pi.TableDataViewName == table.ContentKeyNoConnection)
                {

                    var li = new ColumnLayoutListItem(pi);
                    // When several layouts are marked default, the last one found wins.
                    if (pi.IsDefault)
                        def = li;
                    if (list != null)
                        list.Add(li);
                    dic[pi.Name] = li;
                }
            }

            if (def == null)
            {
                def = new ColumnLayoutListItem(null);
                if (list != null)
                    list.Insert(0, def);
            }

            var sel = KeyValueCache.Current.SelectedColumnLayout[table.ContentKey];
            if (sel != null)
            {
                if (dic.ContainsKey(sel))
                {
                    return dic[sel];
                }
            }
            return def;
        }

        /// <summary>
        /// Without a data view, only the selection is cleared; ColumnLayouts keeps its previous
        /// list.
        /// </summary>
        void UpdateColumnLayout()
        {
            if (CurrentDataView != null)
            {
                ColumnLayouts = new List<ColumnLayoutListItem>();
                _selectedColumnLayout = GetColumnLayoutFor(CurrentDataView, ColumnLayouts);
            }
            else
            {
                _selectedColumnLayout = null;
            }
        }

        ColumnLayoutListItem _selectedColumnLayout;

        /// <summary>
        /// The setter remembers the chosen layout's name per data view ContentKey, or null for the
        /// placeholder, then redisplays the data view. Setting the same item again does nothing.
        /// </summary>
        public ColumnLayoutListItem CurrentColumnLayout
        {
            get
            {
                return _selectedColumnLayout;
            }
            set
            {
                if (_selectedColumnLayout == value)
                    return;
                _selectedColumnLayout = value;
                if (CurrentDataView != null)
                {
                    if (value != null && value.Item != null)
                    {
                        KeyValueCache.Current.SelectedColumnLayout[CurrentDataView.ContentKey] = value.Item.Name;
                    }
                    else
                    {
                        KeyValueCache.Current.SelectedColumnLayout[CurrentDataView.ContentKey] = null;
                    }
                    CurrentDataView.Redisplay();
                }
                NotifyChanged("CurrentColumnLayout");
            }
        }

        public List<ColumnLayoutListItem> ColumnLayouts { get; private set; }

        /// <summary>
        /// Stores a column choice in the selected layout. When none is saved yet, a new default
        /// layout named "Default" is created and attached to the placeholder item. Excluded and
        /// included entries are replaced only for columns available now, so entries for columns
        /// missing from this view survive. Example: excluded [X, Y], with X available and now
        /// active, becomes [Y] plus any inactive available columns.
        /// </summary>
        public void SetColumnLayout(List<string> newLayout, bool disableAutomaticJoins)
        {
            ColumnLayoutProjectItem layout;
            if (_selectedColumnLayout == null || _selectedColumnLayout.Item == null)
            {
                layout = new ColumnLayoutProjectItem(DbProject)
                {
                    DisplayName = "Default",
                    TableDataViewName = CurrentDataView.ContentKeyNoConnection,
                    IsDefault = true
                };
                DbProject.AddProjectItem(layout);
                if (_selectedColumnLayout != null)
                    _selectedColumnLayout.Item = layout;
            }
            else
            {
                layout = _selectedColumnLayout.Item;
            }
            layout.DisableAutomaticJoins = disableAutomaticJoins;
            var chooser = new ChooseColumnsViewModel(CurrentDataView.Display.GetAvailableColumns(), newLayout);
            layout.ExcludedColumns.RemoveAll(chooser.IsAvailableString);
            layout.ExcludedColumns.AddRange(chooser.AvailableColumns.Where(c => !c.IsActive).Select(c => c.Path.ToString()));
            layout.IncludedColumns.RemoveAll(chooser.IsAvailableString);
            // Only active columns that come from a joined parent (AvailableColumn.Parent set) are
            // recorded as included.
            layout.IncludedColumns.AddRange(chooser.ActiveColumns.Where(c => c.AvailableColumn != null && c.AvailableColumn.Parent != null).Select(c => c.Path.ToString()));
            layout.OrderedColumns.Clear();
            // The order is replaced entirely by the active columns in their chosen order.
            layout.OrderedColumns.AddRange(chooser.ActiveColumns.Select(c => c.Path.ToString()));
            CurrentDataView.Redisplay();
            CurrentDataView.NotifyChangedColumns();
            DbProject.SaveProjectItem(layout);
        }

        /// <summary>
        /// Uses the selected layout when it belongs to this table, otherwise looks the table's
        /// layout up. It falls back to an unsaved empty layout, so the result is never null.
        /// </summary>
        public ColumnLayoutProjectItem GetNotNullColumnLayout(TableDataViewModelBase table)
        {
            if (_selectedColumnLayout != null && _selectedColumnLayout.Item != null && table != null && table.ContentKeyNoConnection == _selectedColumnLayout.Item.TableDataViewName)
                return _selectedColumnLayout.Item;
            var list = new List<ColumnLayoutListItem>();
            var layout = GetColumnLayoutFor(table, list);
            if (layout != null && layout.Item != null)
                return layout.Item;
            return new ColumnLayoutProjectItem(null);
        }

        ICommand _openHistoryCommand;
        ICommand _openFileCommand;
        string _newProjectFile;
        ICommand _sortCommand;

        /// <summary>
        /// Created on first use. A missing project file offers to remove it from the history and
        /// opens nothing. Otherwise the database tab is selected and IsLoadingProject is set before
        /// OpenProject, which resets it if the user cancels.
        /// </summary>
        public ICommand OpenHistoryCommand
        {
            get
            {
                if (_openHistoryCommand == null)
                {
                    _openHistoryCommand = new RelayCommand(p =>
                    {
                        string fileName = p.ToString();
                        if (!File.Exists(fileName))
                        {
                            if (Dialog.Confirm("Project file doesn't exist, remove it from history?"))
                            {
                                ProjectManager.RemoveFromHistory(fileName);
                            }
                            return;
                        }
                        Messenger.Default.Send(new SelectDatabaseTab());
                        IsLoadingProject = true;
                        OpenProject(fileName);
                    });
                }
                return _openHistoryCommand;
            }
        }

        public ICommand OpenFileCommand
        {
            get
            {
                if (_openFileCommand == null)
                {
                    _openFileCommand = new RelayCommand(p => DoOpenFile());
                }
                return _openFileCommand;
            }
        }
        /// <summary>
        /// Without a project only project files are offered. With a project, the list grows and
        /// FilterIndex 2 preselects SQL files. FilterIndex is 1-based, so index 3 is the SQLite
        /// entry: any file picked with it opens as a local database whatever its extension.
        /// </summary>
        private void DoOpenFile()
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "SDS project (.dbm)|*.dbm";
            if (DbProject != null)
            {
                dlg.Filter += "|SQL file (.sql)|*.sql";
                dlg.Filter += "|SQLite database|*.*";
                dlg.Filter += "|" + GetDataFilesFilter();
                dlg.Filter += "|Diagram file (.dia)|*.dia";
                dlg.Filter += "|Job file (.dbsh)|*.dbsh";
                dlg.Filter += "|Query designer file (.query)|*.query";
                dlg.Filter += "|Table data storage (.cdl)|*.cdl";
                dlg.Filter += "|Change sets (.changeset)|*.changeset";
                dlg.Filter += "|DbShell (.dbsh)|*.dbsh";
                dlg.Filter += "|Local DB (.locdb)|*.locdb";
                dlg.Filter += "|Maps (.map)|*.map";
                if (Licensing.HasFeature("widget_designer"))
                {
                    dlg.Filter += "|Data widget (.dawi)|*.dawi";
                }
                dlg.FilterIndex = 2;
            }
            if (dlg.ShowDialog() == true)
            {
                if (dlg.FilterIndex == 3)
                {
                    OpenLocalDb(dlg.FileName);
                    return;
                }
                OpenFile(dlg.FileName);
            }
        }

        /// <summary>
        /// Expects a lower-cased extension with its dot. ".rds" and ".dawi" are accepted only with
        /// their licence features; the plain data formats are delegated to IsDataFileExtension.
        /// </summary>
        public bool AllowedExtension(string ext)
        {
            if (ext == ".sql")
                return true;
            if (ext == ".dbm")
                return true;
            if (ext == ".dia")
                return true;
            if (ext == ".rds" && Licensing.HasFeature("related_data_sync"))
                return true;
            if (ext == ".dbsh")
                return true;
            if (ext == ".query")
                return true;
            if (ext == ".map")
                return true;
            if (ext == ".job")
                return true;
            if (ext == ".cdl")
                return true;
            if (ext == ".changeset")
                return true;
            if (ext == ".locdb")
                return true;
            if (ext == ".shp")
                return true;
            if (ext == ".dawi" && Licensing.HasFeature("widget_designer"))
                return true;
            if (IsDataFileExtension(ext))
                return true;
            return false;
        }

        /// <summary>
        /// Opens a file by its lower-cased extension. A ".dbm" project is also added to the
        /// history, and ".rds" without its licence feature is silently ignored. Data extensions
        /// match no case above and are opened afterwards through OpenDataFiles.
        /// </summary>
        public void OpenFile(string fileName)
        {
            var ex = Path.GetExtension(fileName);
            if (ex != null)
            {
                switch (ex.ToLower())
                {
                    case ".sql":
                        OpenSqlFile(fileName);
                        break;
                    case ".dia":
                        OpenContentFile<DiagramViewModel>(fileName);
                        break;
                    case ".rds":
                        if (Licensing.HasFeature("related_data_sync"))
                        OpenContentFile<RelatedDataSyncViewModel>(fileName);
                        break;
                    case ".dbsh":
                        OpenContentFile<DbshViewModel>(fileName);
                        break;
                    case ".dbm":
                        OpenProject(fileName);
                        ProjectManager.AddToHistory(fileName);
                        break;
                    case ".cdl":
                        var fileData = new FileDataViewModel(new CdlFile
                        {
                            Name = fileName
                        }, Path.GetFileName(fileName));
                        fileData.Redisplay();
                        OpenDocumentModel(fileData);
                        break;
                    case ".dawi":
                        OpenContentFile<WidgetDesignerModel>(fileName);
                        break;
                    case ".query":
                        OpenContentFile<QueryDesignViewModel>(fileName);
                        break;
                    case ".map":
                        OpenContentFile<MapViewModel>(fileName);
                        break;
                    case ".job":
                        OpenContentFile<JobViewModel>(fileName);
                        break;
                    case ".changeset":
                        OpenContentFile<ChangeSetEditorViewModel>(fileName);
                        break;
                    case ".locdb":
                        OpenLocalDb(fileName);
                        break;
                    case ".shp":
                        OpenShapeFile(fileName);
                        break;
                }
                if (IsDataFileExtension(ex.ToLower()))
                {
                    OpenDataFiles(new string[] { fileName });
                }
            }
        }

        /// <summary>
        /// Reads the whole file to tell whether the SQL text belongs to a related-data-sync editor;
        /// any other content opens as a plain SQL document.
        /// </summary>
        public void OpenSqlFile(string fileName)
        {
            var info = EditorInfoTool.ExtractEditorType(File.ReadAllText(fileName));
            if (info == EditorInfoType.RelatedDataSync)
            {
                OpenContentFile<RelatedDataSyncViewModel>(fileName);
            }
            else
            {
                OpenContentFile<SqlViewModel>(fileName);
            }
        }

        private void OpenLocalDb(string fileName)
        {
            var model = new LocalDbViewModel(new SqliteLocalDatabase(fileName));
            OpenDocumentModel(model);
        }

        private void OpenShapeFile(string fileName)
        {
            var model = new ShapeFileViewModel(fileName);
            OpenDocumentModel(model);
        }

        private string GenerateProjectFileName()
        {
            return "project";
        }

        /// <summary>
        /// Returns a file name without a directory that is free in the projects directory. Example:
        /// with project.dbm and project1.dbm present, "project" gives project2.dbm.
        /// </summary>
        private string GenerateProjectFileName(string name)
        {
            string pdir = Directories.ProjectsDirectory;
            if (!File.Exists(Path.Combine(pdir, name + ".dbm")))
            {
                return name + ".dbm";
            }
            int n = 1;
            while (File.Exists(Path.Combine(pdir, name + n.ToString() + ".dbm")))
            {
                n++;
            }
            return name + n.ToString() + ".dbm";
        }


        /// <summary>
        /// An explicitly set path wins. Otherwise a path in the projects directory is generated on
        /// every read, so it can change as files appear.
        /// </summary>
        public string NewProjectFile
        {
            get
            {
                if (_newProjectFile != null)
                    return _newProjectFile;

                if (NewConnection == null || (NewConnection.Server == null && NewConnection.Database == null))
                {
                    return Path.Combine(Directories.ProjectsDirectory, GenerateProjectFileName("project"));
                }
                return Path.Combine(Directories.ProjectsDirectory, GenerateProjectFileName());
            }
            set
            {
                if (value == _newProjectFile)
                    return;
                _newProjectFile = value;
                NotifyChanged("NewProjectFile");
            }
        }

        /// <summary>
        /// Built from the connection name and project file name, followed by the fixed product
        /// title, version and licence title. Example: connection "Srv" with project file
        /// "sales.dbm" gives "Srv-sales - …". With the default project file only "Srv" shows. With
        /// no connection and the default file the prefix and separator are dropped.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                string proj = "";

                if (DbProject == null)
                {
                    proj = "No Project";
                }
                else
                {
                    if (CurrentConnection == null)
                    {
                        if (DbProject.FileName != Directories.DefaultProjectFile)
                            proj = Path.GetFileNameWithoutExtension(DbProject.FileName);
                    }
                    else
                    {
                        if (DbProject.FileName != Directories.DefaultProjectFile)
                            proj = $"{CurrentConnection.GetConnection().UserFriendlyName}-{Path.GetFileNameWithoutExtension(DbProject.FileName)}";
                        else
                            proj = CurrentConnection.GetConnection().UserFriendlyName;

                    }
                }
                // The " - " separator is added only when there is a project or connection part
                // before it.
                string minus = string.IsNullOrEmpty($"{proj}") ? "" : " - ";
                return $"{proj}{minus}SQL Database Studio {VersionInfo.Version} {Licensing.CurrentInfo.ProductTitle}";
            }
        }


        private void ConnectionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Commands and content hooks are set up before the auto-save timer starts. The backstage
        /// view is shown unless the user chose to open the main window at startup.
        /// </summary>
        public MainWindowModel()
        {
            NewConnection = new StoredConnection();
            NewConnection.PropertyChanged += new PropertyChangedEventHandler(ConnectionPropertyChanged);
            Processes = new ObservableCollection<ProcessViewModel>();
            BackstageVisible = !GeneralSettings.Default.OpenMainWindowOnStartup;
            InitializeCommands();
            InitializeContent();

            // DispatcherTimer ticks on the UI thread, once per second here.
            _autoSaveTimer.Interval = TimeSpan.FromSeconds(1);
            _autoSaveTimer.Tick += _autoSaveTimer_Tick;
            _autoSaveTimer.Start();
        }

        /// <summary>
        /// Only shown documents get the auto-save tick; documents hidden for another connection are
        /// skipped.
        /// </summary>
        private void _autoSaveTimer_Tick(object sender, EventArgs e)
        {
            foreach (var item in Documents)
            {
                item.AutoSaveTimerTick();
            }
        }

        /// <summary>
        /// Each ribbon tab flag needs a project and a matching active document;
        /// ChangedTabVisibility raises them all after each change.
        /// </summary>
        public bool GridTabVisible
        {
            get
            {
                return DbProject != null && CurrentDataView != null;
            }
        }

        public bool SqlTabVisible
        {
            get
            {
                return DbProject != null && CurrentSqlView != null;
            }
        }

        public bool DbShellTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is DbshViewModel;
            }
        }

        public bool JobTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is JobViewModel;
            }
        }

        public bool MapTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is MapViewModel;
            }
        }

        public bool ModelSyncTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is ModelSyncViewModel;
            }
        }

        public bool RelatedDataSyncTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is RelatedDataSyncViewModel;
            }
        }

        public bool ShapefileTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is ShapeFileViewModel;
            }
        }

        public bool LocalDbTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is LocalDbViewModel;
            }
        }

        public bool ChangeSetTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is ChangeSetEditorViewModel;
            }
        }

        public bool SqlProfilerTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is SqlProfilerViewModel;
            }
        }

        public bool DiagramTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is DiagramViewModel;
            }
        }

        public bool TableEditorTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is TableEditorViewModel;
            }
        }

        public bool WidgetDesignerTabVisible
        {
            get
            {
                return DbProject != null && LastActiveDocument is WidgetDesignerModel;
            }
        }

        public bool QueryDesignerTabVisible
        {
            get
            {
                return DbProject != null && CurrentQueryDesignView != null;
            }
        }

        public ObservableCollection<ProjectHistoryItem> ProjectHistory
        {
            get
            {
                return ProjectManager.ProjectHistory;
            }
        }

        public bool BackstageVisible
        {
            get
            {
                return _backstageVisible;
            }
            set
            {
                _backstageVisible = value;
                NotifyChanged("BackstageVisible");
            }
        }

        /// <summary>
        /// The getter reads the current connection's item. The setter goes through
        /// DatabaseConnection.Switch, so assigning it has the full effect of a connection switch.
        /// </summary>
        public DatabaseProjectItem CurrentConnection
        {
            get
            {
                var connection = DatabaseConnection.Current;
                if (connection != null)
                    return connection.Item;
                return null;
            }
            set
            {
                DatabaseConnection.Switch(value);
            }
        }

        public DatabaseProject DbProject
        {
            get
            {
                return _dbProject;
            }
            set
            {
                SetDbProject(value);
            }
        }

        /// <summary>
        /// Swaps the open project. Documents, tools and connections are closed before the old
        /// project is disposed. The new project then gets its startup connection, connection and
        /// project trees, item lists, favorites and global workspace. The wait message and
        /// IsLoadingProject are reset in finally even if setup throws. A null value leaves the app
        /// with no project and empty trees.
        /// </summary>
        private void SetDbProject(DatabaseProject value)
        {
            IsLoadingProject = true;
            CloseAllWindows();
            DatabaseConnection.CloseAllConnections();
            ServerConnection.CloseAllConnections();
            if (_dbProject != null)
                _dbProject.Dispose();
            _dbProject = value;
            try
            {
                PushWaitMessage("Initializing project...");
                if (value != null)
                {
                    // GetConnectionItem receives the startup names, which may be null; when it
                    // finds nothing, the project opens without a connection.
                    var startupConnection = value.GetConnectionItem(OpenConnectionOnStartup, OpenLinkedServerOnStartup, OpenDatabaseOnStartup);
                    if (startupConnection != null)
                    {
                        DatabaseConnection.Switch(startupConnection);
                    }
                    else
                    {
                        DatabaseConnection.Switch(null);
                        // With no connection the lists are rebuilt here; LoadMetaData leaves them
                        // empty while no structure is loaded.
                        LoadMetaData();
                    }
                    _connectionTreeViewModel.InitRoot();
                    _projectTreeViewModel.InitRoot();
                    ReloadAllProjectItemLists();
                }
                else
                {
                    DatabaseConnection.Switch(null);
                    _connectionTreeViewModel.ClearRoot();
                    _projectTreeViewModel.ClearRoot();
                }
                NotifyChanged("DbProject");
                ChangedTabVisibility();
                NotifyChanged("ActiveDocument");
                NotifyChanged("Connections");
                NotifyChanged("CurrentConnection");
                NotifyChanged("WindowTitle");
                NotifyChangedStatus();
                ReloadFavorites();
                // Called synchronously, not through LoadGlobalWorkspace, so the workspace is
                // loaded before the wait message is popped.
                DoLoadGlobalWorkspace();
                // Queued at idle so the server is selected after the project has finished loading.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)SelectAnyAppObject);
            }
            finally
            {
                PopWaitMessage();
                IsLoadingProject = false;
            }
            if (value != null)
            {
                _log.InfoFormat("DBSH-00177 Opened database project {0}", value.FileName);
                return;
            }
            _log.Info("DBSH-00178 Closed database project");
        }

        /// <summary>
        /// Selects the current server only when nothing else is selected and a connection exists.
        /// </summary>
        private void SelectAnyAppObject()
        {
            if (GlobalAppObjectSelection.Items.Count == 0 && CurrentConnection != null)
            {
                GlobalAppObjectSelection.SetItems(new AppObject[] { new ServerAppObject(CurrentConnection.ServerItem) });
            }
        }

        private void ChangedTabVisibility()
        {
            NotifyChanged("GridTabVisible");
            NotifyChanged("SqlTabVisible");
            NotifyChanged("DbShellTabVisible");
            NotifyChanged("JobTabVisible");
            NotifyChanged("MapTabVisible");
            NotifyChanged("DiagramTabVisible");
            NotifyChanged("TableEditorTabVisible");
            NotifyChanged("WidgetDesignerTabVisible");
            NotifyChanged("QueryDesignerTabVisible");
            NotifyChanged("ModelSyncTabVisible");
            NotifyChanged("RelatedDataSyncTabVisible");
            NotifyChanged("LocalDbTabVisible");
            NotifyChanged("ChangeSetTabVisible");
            NotifyChanged("SqlProfilerTabVisible");
            NotifyChanged("ShapefileTabVisible");
        }

        /// <summary>
        /// Refreshes every state that depends on the active document. It forgets a last document
        /// that is no longer shown, requeries commands, copies a tool's non-empty selection into
        /// the global selection and rebuilds the column layouts. ColumnLayouts is announced while
        /// the selection field is null, then the saved layout is put back and announced, so
        /// bindings see the new list before the selection.
        /// </summary>
        public void ActiveDocumentChanged()
        {
            if (!Documents.Contains(_lastActiveDocument))
            {
                _lastActiveDocument = null;
                NotifyChangedActiveDocumentConnectionProperties();
            }
            CommandManager.InvalidateRequerySuggested();
            var tool = ActiveDocument as ToolViewModel;
            if (tool != null && tool.ToolSelection.Count > 0)
            {
                GlobalAppObjectSelection.SetItems(tool.ToolSelection);
            }
            UpdateColumnLayout();
            ChangedTabVisibility();
            NotifyChanged("ActiveDocument");
            NotifyChanged("LastActiveDocument");
            NotifyChanged("CurrentSqlView");
            NotifyChanged("CurrentQueryDesignView");
            var layout = CurrentColumnLayout;
            _selectedColumnLayout = null;
            NotifyChanged("ColumnLayouts");
            _selectedColumnLayout = layout;
            NotifyChanged("CurrentColumnLayout");
            NotifyChangedActiveDocumentConnectionProperties();
        }

        /// <summary>
        /// Every state change is broadcast; one for the current connection also sends
        /// CurrentConnectionStateChanged.
        /// </summary>
        public void SendMessage(ConnectionStateChanged msg)
        {
            Messenger.Default.Send(msg);
            if (msg.ProjectItem == CurrentConnection)
            {
                Messenger.Default.Send(new CurrentConnectionStateChanged());
            }
        }

        /// <summary>
        /// Handles a completed connection switch. A temporary workspace flagged to close on
        /// connection change is left first, which reloads the global workspace. The connection is
        /// recorded as recent, documents are refiltered, the tool lists are reloaded, and only then
        /// is the switch message forwarded.
        /// </summary>
        public void SendMessage(ConnectionSwitch msg)
        {
            if (_tempWorkspace != null && _tempWorkspace.CloseOnConnectionChange)
            {
                IsTemporaryWorkspace = false;
            }
            if (CurrentConnection != null && DbProject != null)
            {
                DbProject.AddRecentDatabase(CurrentConnection);
            }
            HandleDocumentsSwitch();
            HandleToolsSwitch();
            Messenger.Default.Send(msg);
            NotifyChanged("WindowTitle");
            NotifyChangedStatus();
            ReloadFavorites();
            NotifyChanged("CurrentConnection");
        }

        /// <summary>
        /// Reloads metadata and portable views and marks the project initialized when a project
        /// exists; modules are registered asynchronously in either case.
        /// </summary>
        private void HandleToolsSwitch()
        {
            if (DbProject != null)
            {
                LoadMetaData();
                ReloadPortableViews();
                DbProject.Initialized = true;
            }
            ModuleManager.Instance.RegisterModulesAsync();
        }

        public void SendMessage(RowCountsLoaded msg)
        {
            Messenger.Default.Send(msg);
        }

        /// <summary>
        /// Lists are rebuilt for the loaded phases on a full load or when anything changed. The
        /// remaining steps run only when something changed. Only when the loaded connection is the
        /// current one are CurrentStructureLoaded sent and the shown documents notified.
        /// </summary>
        public void SendMessage(DatabaseStructureLoaded msg)
        {
            if (msg.IsFullLoad || msg.AnyChanges)
            {
                LoadMetaData(msg.Phase);
            }
            if (msg.AnyChanges)
            {
                if (DbProject != null)
                {
                    NotifyChangedStatus();
                }
                if ((msg.Phase & DatabaseAnalysePhase.Structures) > 0)
                {
                    ModuleManager.Instance.RegisterModulesAsync();
                }
                Messenger.Default.Send(msg);
                if (msg.ProjectItem == CurrentConnection)
                {
                    Messenger.Default.Send((CurrentStructureLoaded)msg);
                    foreach (var document in Documents)
                    {
                        document.HandleStructureChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Needs a project: DbProject is dereferenced without a check.
        /// </summary>
        public void SendMessage(ConnectionListChanged msg)
        {
            NotifyChanged("Connections");
            DbProject.NotifyChanged("DisplayRecentServers");
            Messenger.Default.Send(msg);
        }

        /// <summary>
        /// The global workspace is saved before asking about unsaved documents and connections; a
        /// refusal resets IsLoadingProject and opens nothing. On acceptance everything is closed
        /// and loading is queued at idle priority with the wait message showing.
        /// </summary>
        public void OpenProject(string file)
        {
            SaveGlobalWorkspace();
            if (AllowCloseDocuments() == false)
            {
                IsLoadingProject = false;
                return;
            }
            if (AllowCloseConnection() == false)
            {
                IsLoadingProject = false;
                return;
            }
            CloseAllWindows();
            PushWaitMessage("Opening project...");
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action<string>(DoOpenProject), file);
        }

        /// <summary>
        /// Queues the load once more at idle priority, so DoOpenProject2 runs only after the
        /// dispatcher has gone idle twice.
        /// </summary>
        private void DoOpenProject(string file)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action<string>(DoOpenProject2), file);
        }

        /// <summary>
        /// Creates the default project file when it does not exist yet; any other path must load.
        /// Assigning DbProject runs SetDbProject. The PopWaitMessage in finally matches the push in
        /// OpenProject.
        /// </summary>
        private void DoOpenProject2(string file)
        {
            try
            {
                DatabaseProject prj;
                if (file == Directories.DefaultProjectFile && !File.Exists(file))
                {
                    prj = DatabaseProject.Create(file);
                }
                else
                {
                    prj = DatabaseProject.Load(file);
                }
                DbProject = prj;
                NotifyChanged("WindowTitle");
                int recovered = DbProject.ProcessRecovered();
                if (recovered > 0)
                {
                    // Reported only when ProcessRecovered restored at least one document from
                    // autosave.
                    Dialog.Warn($"SQL Database Studio was not correctly closed last time when you used this project.\n{recovered} documents were restored from autosave.\nYou could manage it in your Scripts and Files view");
                }
            }
            finally
            {
                PopWaitMessage();
            }
        }

        /// <summary>
        /// Saves the global workspace, asks about unsaved documents and connections, then shows the
        /// backstage and clears the project; assigning null runs SetDbProject.
        /// </summary>
        public void CloseProject()
        {
            SaveGlobalWorkspace();
            if (AllowCloseDocuments() == false)
                return;
            if (AllowCloseConnection() == false)
                return;
            BackstageVisible = true;
            DbProject = null;
            NotifyChanged("WindowTitle");
        }

        /// <summary>
        /// A sorted copy of the project's connections, so sorting never reorders the project's own
        /// list; empty without a project.
        /// </summary>
        public List<DatabaseProjectItem> Connections
        {
            get
            {
                if (DbProject != null)
                {
                    var list = new List<DatabaseProjectItem>(DbProject.Connections);
                    list.Sort(DatabaseProjectItem.CompareConnections);
                    return list;
                }
                else
                {
                    return new List<DatabaseProjectItem>();
                }
            }
        }


        /// <summary>
        /// Forward slashes are replaced for the dialog. The history is updated before the project
        /// is written under the new name.
        /// </summary>
        private void SaveProjectAs()
        {
            var dlg = new SaveFileDialog();
            dlg.DefaultExt = ".dbm";
            dlg.Filter = "SDS project (.dbm)|*.dbm";
            dlg.FileName = DbProject.FileName.Replace("/", "\\");
            if (dlg.ShowDialog() == true)
            {
                ProjectManager.RemoveFromHistory(DbProject.FileName);
                ProjectManager.AddToHistory(dlg.FileName);
                DbProject.SaveAs(dlg.FileName);
            }

        }

        /// <summary>
        /// ReuseContent activates the reused document itself. When reuse is refused, the model
        /// opens as a new document.
        /// </summary>
        public void OpenOrReuseDocument(DocumentViewModel model)
        {
            if (ReuseContent(model) != null)
            {
                return;
            }
            OpenDocumentModel(model);
        }

        /// <summary>
        /// Leaves a temporary workspace flagged to close on document open, adds the model to both
        /// lists and activates it without changing the connection.
        /// </summary>
        public async Task OpenDocumentModel(DocumentViewModel model)
        {
            if (_tempWorkspace != null && _tempWorkspace.CloseOnDocumentOpen)
            {
                IsTemporaryWorkspace = false;
            }
            Documents.Add(model);
            AllDocuments.Add(model);
            await SwitchDocoument(model, false);
        }

        /// <summary>
        /// Setting it always raises the notification, even when the value does not change.
        /// </summary>
        public bool IsLoadingProject
        {
            get
            {
                return _isLoadingProject;
            }
            set
            {
                _isLoadingProject = value;
                NotifyChanged("IsLoadingProject");
            }
        }

        /// <summary>
        /// Opens the startup project once, then clears the path so a later call does nothing.
        /// </summary>
        public void OnWindowStartup()
        {
            if (OpenProjectOnStartup != null)
            {
                OpenedProjectOnStartup = true;
                OpenProject(OpenProjectOnStartup);
                OpenProjectOnStartup = null;
            }
        }

        /// <summary>
        /// Created with the object and started in the constructor; its Tick drives
        /// AutoSaveTimerTick on the shown documents.
        /// </summary>
        private DispatcherTimer _autoSaveTimer = new DispatcherTimer();
    }
}
