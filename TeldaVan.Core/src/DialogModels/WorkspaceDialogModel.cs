/*
 * Backs the dialog that saves the current window state as a named workspace. The constructor lists
 * open documents grouped under their connection text, then sets WorkspaceName to the current
 * workspace, which loads that workspace's stored flags and checked documents. Save writes the
 * flags to an existing non-predefined workspace of that name or to a new project item. Depending
 * on the flags, Save also stores or deletes the layout file, the documents file and the connection
 * and database names, then saves the item. Favorite and remove commands act on the workspace found
 * by the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Utility;
using System.Windows.Input;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using System.Xml;
using System.IO;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ContentModels;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;

namespace TeldaVan.Core.DialogModels
{
    public class WorkspaceDialogModel : ViewModelBase
    {
        /// <summary>
        /// A row of the dialog's list: either a connection header with Document null, or a document
        /// that can be checked for saving.
        /// </summary>
        public class DocumentItem : ViewModelBase
        {
            public string Name { get; set; }

            public DocumentViewModel Document;

            public bool IsDocument
            {
                get
                {
                    return Document != null;
                }
            }

            public string Image
            {
                get
                {
                    if (Document == null)
                    {
                        return null;
                    }
                    return Document.Image;
                }
            }

            private bool _documentChecked;
            public bool DocumentChecked
            {
                get { return _documentChecked; }
                set { _documentChecked = value; NotifyChanged("DocumentChecked"); }
            }
        }

        public List<DocumentItem> Documents { get; set; }

        private bool _saveCurrentConnection;
        private bool _saveToolLayout;
        private bool _closeAllDocuments;
        private bool _hideAllDocuments;
        private bool _temporaryWorkspace;
        private bool _switchOnDocumentOpen;
        private bool _switchOnConnectionChange;

        public ICommand AddToFavoriteCommand { get; private set; }

        public ICommand RemoveWorkspaceCommand { get; private set; }

        public ICommand CheckAllDocumentsCommand { get; private set; }

        public WorkspaceDialogModel()
        {
            Documents = new List<DocumentItem>();

            // Produces header rows in sorted connection order, each followed by its documents:
            // documents A on "db1", B on "db2" and C on "db1" give "db1", A, C, "db2", B.
            var connections = MainWindowModel.Instance.AllDocuments.Select(x => x.ConnectionText).Distinct().ToList();
            connections.Sort();

            foreach (var conn in connections)
            {
                Documents.Add(new DocumentItem() { Name = conn });
                foreach (var doc in MainWindowModel.Instance.AllDocuments.Where(x => x.ConnectionText == conn))
                {
                    Documents.Add(new DocumentItem() { Document = doc, Name = doc.HeaderText });
                }
            }

            AddToFavoriteCommand = new RelayCommand((p) =>
            {
                AddToFavorite();
            },
                (p) =>
                {
                    return SelectedWorkspace != null;
                });

            RemoveWorkspaceCommand = new RelayCommand((p) =>
            {
                RemoveWorkspace();
            },
                        (p) =>
                        {
                            return SelectedNotPredefinedWorkspace != null;
                        });

            CheckAllDocumentsCommand = new RelayCommand((p) =>
            {
                Documents.Where(x => x.IsDocument)
                    .ToList()
                    .ForEach(x =>
                    {
                        // The parameter "1" checks every document row and any other value unchecks
                        // them; header rows are skipped. The command can run only while at least
                        // one document row differs from that target state.
                        x.DocumentChecked = p.ToString() == "1";
                    });
            },
                       (p) =>
                       {
                           return Documents.Any(x => x.IsDocument && x.DocumentChecked != (p.ToString() == "1"));
                       });
            // Runs after Documents is filled, so the LoadFromItem triggered by this assignment can
            // mark the stored documents as checked.
            WorkspaceName = MainWindowModel.Instance.CurrentWorkspaceName;
        }

        void RemoveWorkspace()
        {
            var wAppObj = new WorkspaceAppObject(SelectedNotPredefinedWorkspace);
            wAppObj.RemoveWorkspace();
            NotifyChanged("AvailableWorkspaces");
        }

        void AddToFavorite()
        {
            var wAppObj = new WorkspaceAppObject(SelectedWorkspace);
            wAppObj.AddToFavorites();
        }

        /// <summary>
        /// Looked up again on every access, matching the typed name against all workspaces,
        /// including predefined ones.
        /// </summary>
        WorkspaceProjectItem SelectedWorkspace
        {
            get
            {
                return WorkspaceProjectItem.GetWorkspaces().FirstOrDefault(x => x.DisplayName == _workspaceName);
            }
        }

        WorkspaceProjectItem SelectedNotPredefinedWorkspace
        {
            get
            {
                return WorkspaceProjectItem.GetWorkspaces().FirstOrDefault(x => x.DisplayName == _workspaceName && !x.IsPredefinedWorkspace);
            }
        }



        public bool SaveCurrentConnection
        {
            get { return _saveCurrentConnection; }
            set { _saveCurrentConnection = value; NotifyChanged("SaveCurrentConnection"); }
        }

        public bool SaveToolLayout
        {
            get { return _saveToolLayout; }
            set { _saveToolLayout = value; NotifyChanged("SaveToolLayout"); }
        }

        public bool CloseAllDocuments
        {
            get { return _closeAllDocuments; }
            set { _closeAllDocuments = value; NotifyChanged("CloseAllDocuments"); }
        }

        public bool HideAllDocuments
        {
            get { return _hideAllDocuments; }
            set { _hideAllDocuments = value; NotifyChanged("HideAllDocuments"); }
        }

        public bool TemporaryWorkspace
        {
            get { return _temporaryWorkspace; }
            set { _temporaryWorkspace = value; NotifyChanged("TemporaryWorkspace"); NotifyChanged("IsNotTemporaryWorkspace"); }
        }

        public bool IsNotTemporaryWorkspace
        {
            get { return !_temporaryWorkspace; }
        }

        public bool SwitchOnDocumentOpen
        {
            get { return _switchOnDocumentOpen; }
            set { _switchOnDocumentOpen = value; NotifyChanged("SwitchOnDocumentOpen"); }
        }

        public bool SwitchOnConnectionChange
        {
            get { return _switchOnConnectionChange; }
            set { _switchOnConnectionChange = value; NotifyChanged("SwitchOnConnectionChange"); }
        }

        public void Save()
        {
            // Only a non-predefined workspace is updated in place; a name that matches nothing, or
            // matches only a predefined workspace, creates a new item.
            var item = SelectedNotPredefinedWorkspace;
            if (item == null)
            {
                item = new WorkspaceProjectItem(DatabaseProject.Instance);
                // The item name is the typed name plus ".wspace".
                item.Name = WorkspaceName + ".wspace";
                DatabaseProject.Instance.AddProjectItem(item);
            }
            item.SaveCurrentConnection = SaveCurrentConnection;
            item.SaveToolLayout = SaveToolLayout;
            // A temporary workspace never stores CloseAllDocuments as true.
            item.CloseAllDocuments = CloseAllDocuments && !TemporaryWorkspace;
            item.HideAllDocuments = HideAllDocuments;
            item.TemporaryWorkspace = TemporaryWorkspace;
            item.SwitchOnDocumentOpen = SwitchOnDocumentOpen;
            item.SwitchOnConnectionChange = SwitchOnConnectionChange;

            // With layout saving on, the layout file is written by whoever handles
            // SaveWorkspaceLayout; with it off, any earlier layout file is deleted so none is
            // restored.
            if (item.SaveToolLayout)
            {
                Messenger.Default.Send(new SaveWorkspaceLayout() { LayoutFile = item.LayoutFileName });
            }
            if (!item.SaveToolLayout)
            {
                if (File.Exists(item.LayoutFileName))
                {
                    File.Delete(item.LayoutFileName);
                }
            }
            // Only checked rows are saved; when none are checked, an earlier documents file is
            // deleted instead of being left behind.
            if (Documents.Any(x=>x.DocumentChecked))
            {
                MainWindowModel.Instance.SaveDocuments(item.DocumentsFileName,
                    Documents.Where(x=>x.DocumentChecked).Select(x=>x.Document));
            }
            if (!Documents.Any(x => x.DocumentChecked))
            {
                if (File.Exists(item.DocumentsFileName))
                {
                    File.Delete(item.DocumentsFileName);
                }
            }
            // The connection is stored only when asked for and a connection is current; otherwise
            // any stored connection and database are cleared.
            if (item.SaveCurrentConnection && DatabaseConnection.CurrentItem != null)
            {
                item.ConnectionName = DatabaseConnection.CurrentItem.ServerItemName;
                item.DatabaseName = DatabaseConnection.CurrentItem.DatabaseName;
            }
            else
            {
                item.ConnectionName = null;
                item.DatabaseName = null;
            }
            DatabaseProject.Instance.SaveProjectItem(item);
            // A temporary workspace is saved but does not become the current workspace name.
            if (!TemporaryWorkspace)
            {
                MainWindowModel.Instance.CurrentWorkspaceName = WorkspaceName;
            }
        }

        public List<string> AvailableWorkspaces
        {
            get
            {
                return WorkspaceProjectItem.GetWorkspaces().Where(x=>!x.IsPredefinedWorkspace).Select(x => x.DisplayName).ToList();
            }
        }

        private string _workspaceName;

        public string WorkspaceName
        {
            get
            {
                return _workspaceName;
            }
            set
            {
                // Assigning the same name returns early, so the stored settings are not reloaded
                // over the user's edits. A name without a matching workspace keeps the current
                // flags.
                if (_workspaceName == value)
                {
                    return;
                }
                _workspaceName = value;
                NotifyChanged("WorkspaceName");
                if (SelectedWorkspace != null)
                {
                    LoadFromItem(SelectedWorkspace);
                }
            }
        }

        private void LoadFromItem(WorkspaceProjectItem item)
        {
            SaveCurrentConnection = item.SaveCurrentConnection;
            SaveToolLayout = item.SaveToolLayout;
            CloseAllDocuments = item.CloseAllDocuments;
            HideAllDocuments = item.HideAllDocuments;
            TemporaryWorkspace = item.TemporaryWorkspace;
            SwitchOnDocumentOpen = item.SwitchOnDocumentOpen;
            SwitchOnConnectionChange = item.SwitchOnConnectionChange;

            // Without a documents file the check marks stay as they are; with one, every row is
            // reset, and header rows always end up unchecked.
            if (File.Exists(item.DocumentsFileName))
            {
                var doc = new XmlDocument();
                doc.Load(item.DocumentsFileName);
                var ids = doc.SelectNodes("/Documents/Document/ContentId").Cast<XmlElement>().Select(node => node.InnerText).ToList();
                foreach (var d in Documents)
                {
                    d.DocumentChecked = d.Document != null && ids.Contains(d.Document.ContentId);
                }
            }
        }



    }
}
