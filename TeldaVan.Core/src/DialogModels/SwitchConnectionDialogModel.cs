/*
 * Drives a dialog that moves documents to another database connection. Only documents in
 * multiple-connection mode take part: either the single document passed in, or a checkable list of
 * all open ones when none qualifies. SwitchEnabled is re-raised whenever the target database, the
 * check mode or an item's check state changes. PerformSwitch assigns the target, switches the
 * global connection, then notifies each document and the main window.
 */
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using TeldaVan.Core.TreeModel;
using TeldaVan.Core.Project;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.DialogModels
{
    public class SwitchConnectionDialogModel : ViewModelBase
    {
        public SwitchConnectionDialogModel (DocumentViewModel document, DatabaseProjectItem connection = null)
        {
            ConnectionModel = new SelectConnectionModel(TreeMode.ChooseSingleConnection);
            // Picking a database in the tree updates SelectedDatabase and re-evaluates
            // SwitchEnabled.
            ConnectionModel.Manager.SelectedDatabaseChanged += Manager_SelectedDatabaseChanged;
            ConnectionModel.IsEnabled = true;
            // With no connection given, the current one is preselected.
            SelectedDatabase = connection ?? DatabaseConnection.CurrentItem;
            Document = document;
            // A document that is not in multiple-connection mode is treated as none, which turns
            // on check-list mode below.
            if (Document != null && Document.ConnectionMode != DocumentConnectionMode.MultipleConnection)
                Document = null;
            AllDocuments = new List<SwitchConnectionDialogModelItem>();
            foreach (var doc in MainWindowModel.Instance.AllDocuments)
            {
                if (doc.ConnectionMode == DocumentConnectionMode.MultipleConnection)
                {
                    AllDocuments.Add(new SwitchConnectionDialogModelItem (this) { Document = doc });
                }
            }
            if (Document == null)
                SwitchCheckedDocuments = true;
        }

        bool _switchCheckedDocuments;
        public bool SwitchCheckedDocuments
        {
            get { return _switchCheckedDocuments; }
            set {
                _switchCheckedDocuments = value;
                NotifyChanged("SwitchCheckedDocuments");
                NotifyChanged("SwitchEnabled");
            }
        }

        void Manager_SelectedDatabaseChanged()
        {
            SelectedDatabase = ConnectionModel.Manager.SelectedDatabase;
            NotifyChanged("SwitchEnabled");
        }

        public DocumentViewModel Document { get; private set; }

        public SelectConnectionModel ConnectionModel { get; private set; }
        
        public List<SwitchConnectionDialogModelItem> AllDocuments { get; private set; }


        DatabaseProjectItem _selectedDatabase;
        public DatabaseProjectItem SelectedDatabase
        {
            get { return _selectedDatabase; }
            set
            {
                _selectedDatabase = value;
                NotifyChanged("SelectedDatabase");
            }
        }

        public bool IsDocumentDefined
        {
            get { return Document != null; }
        }

        public bool SwitchEnabled
        {
            get
            {
                // True only when a document is chosen, a target is selected, and at least one
                // chosen document is on another connection, e.g. two checked documents already on
                // X with X selected gives false.
                if (!SwitchedDocuments.Any()) return false;
                if (SelectedDatabase == null) return false;
                if (SwitchedDocuments.Any(x => x.RelatedConnection != SelectedDatabase))
                    return true;
                return false;
            }
        }

        public List<DocumentViewModel> SwitchedDocuments
        {
            get
            {
                // In check-list mode only checked items count; otherwise the single document, if
                // any. A new list is built on each read.
                var list = new List<DocumentViewModel>();
                if (SwitchCheckedDocuments)
                {
                    list.AddRange(AllDocuments.Where (x => x.IsChecked).Select (x => x.Document));
                }
                else if (Document != null)
                {
                    list.Add(Document);
                }
                return list;
            }
        }

        public async void PerformSwitch()
        {
            var docs = SwitchedDocuments;
            // If the main window refuses to close the connections of these documents, nothing is
            // changed.
            if (!MainWindowModel.Instance.AllowCloseConnection(docs.Contains))
                return;
            foreach (var doc in docs)
            {
                // Connections are assigned before the global switch is awaited, and the documents
                // are notified only after it.
                doc.RelatedConnection = SelectedDatabase;
            }
            await DatabaseConnection.Switch(SelectedDatabase);
            foreach (var doc in docs)
            {
                doc.MarkConnectionSwitched();
                doc.HandleConnectionSwitch();
            }
            MainWindowModel.Instance.HandleDocumentsSwitch();
            // In check-list mode Document is null, so the active document is set to null.
            MainWindowModel.Instance.ActiveDocument = Document;
            MainWindowModel.Instance.DocumentListViewViewModel.Documents.Refresh();
        }
    }

    /// <summary>
    /// One checkable document in the dialog's list.
    /// </summary>
    public class SwitchConnectionDialogModelItem : ViewModelBase
    {
        public DocumentViewModel Document { get; set; }

        bool _isChecked;
        SwitchConnectionDialogModel _model;

        public SwitchConnectionDialogModelItem(SwitchConnectionDialogModel model)
        {
            _model = model;
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                // The parent is notified so its SwitchEnabled is re-evaluated whenever a check
                // changes.
                _model.NotifyChanged("SwitchEnabled");
                NotifyChanged("IsChecked");
            }
        }

        public string HeaderText
        {
            get { return Document.HeaderText; }
        }

        public string ConnectionText
        {
            get { return Document.ConnectionText; }
        }
    }
}
