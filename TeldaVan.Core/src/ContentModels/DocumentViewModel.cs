/*
 * Base view model for an open document tab that binds the document to a database connection,
 * exposes its tab commands and saves itself to XML. RelatedConnection is the central shared state:
 * its setter and DetachedFromDb's setter both fan out change notifications through one
 * re-entrancy-guarded method. Visibility, connection text, content keys and the connection getters
 * are all derived from RelatedConnection and ConnectionMode. Restoring goes properties,
 * connection, subclass hook, then AfterDeserializeFromXml, which runs at once or waits until
 * AfterConnectionSwitch finds the document visible; the server and database combo setters change
 * the connection, detach the document and refresh the main window's document list.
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
using System.Linq;
using System.Windows.Input;
using System.Xml;

namespace TeldaVan.Core.ContentModels
{
    public abstract class DocumentViewModel : ViewModelBase
    {
        /// <summary>
        /// Set when a restored document was not visible at load time; AfterConnectionSwitch then
        /// runs the deferred AfterDeserializeFromXml once visibility allows and clears it, so that
        /// work runs only once.
        /// </summary>
        bool _missingCallAfterDeserialize = false;
        private bool _detachedFromDb;

        /// <summary>
        /// True only while NotifyChangedConnectionProperties runs; it blocks nested notification
        /// passes and stops SwitchedServer/SwitchedDatabase writes made during those notifications
        /// from triggering AfterComboBoxSwitch.
        /// </summary>
        private bool _notifyPropertiesExecuted = false;
        private bool _isActive;

        public abstract string HeaderText { get; }

        DatabaseProjectItem _relatedConnection = null;
        /// <summary>
        /// Server picked in the server combo that has no databases; SwitchedServer reports it ahead
        /// of RelatedConnection's server until a server with databases or a database is picked.
        /// </summary>
        ServerProjectItem _relatedServerWithNoDatabase = null;
        public string ConnectionText
        {
            get
            {
                // Check order matters: NoConnection wins even if a connection is set,
                // ServerConnection shows the server name, other modes show the database's friendly
                // name, and a null connection outside NoConnection shows "All".
                if (ConnectionMode == DocumentConnectionMode.NoConnection)
                {
                    return "No connection";
                }
                else if (ConnectionMode == DocumentConnectionMode.ServerConnection
                    && RelatedConnection != null)
                {
                    return RelatedConnection.ServerDisplayName;
                }
                else if (RelatedConnection != null)
                {
                    return RelatedConnection.UserFriendlyName;
                }
                else
                {
                    return "All";
                }
            }
        }

        public DatabaseProjectItem RelatedConnection
        {
            get { return _relatedConnection; }
            set
            {
                _relatedConnection = value;
                NotifyChangedConnectionProperties();
            }
        }

        protected void NotifyChangedConnectionProperties()
        {
            if (_notifyPropertiesExecuted)
            {
                return;
            }

            // The finally resets the guard even when a handler throws; without it every later
            // connection notification would be silently skipped.
            try
            {
                _notifyPropertiesExecuted = true;
                NotifyChanged("RelatedConnection");
                NotifyChanged("ConnectionText");
                NotifyChanged("ToolTipText");
                NotifyChanged("IsOnForeignConnection");
                NotifyChanged("SwitchDatabaseList");
                NotifyChanged("SwitchServerList");
                NotifyChanged("SwitchedServer");
                NotifyChanged("SwitchedDatabase");
                NotifyChanged("DetachedFromDb");
                NotifyChanged("CanBeDetachedFromDb");
                NotifyChanged("IsMultiConnectionMode");
                // The main window mirrors connection properties only for its last active document,
                // so only that one pushes the refresh there.
                if (MainWindowModel.Instance.LastActiveDocument == this)
                {
                    MainWindowModel.Instance.NotifyChangedActiveDocumentConnectionProperties();
                }
            }
            finally
            {
                _notifyPropertiesExecuted = false;
            }
        }

        public bool IsOnForeignConnection
        {
            get
            {
                // A document is foreign only if it is detached and its own connection differs from
                // the current global item; an attached document follows the current connection and
                // so is never foreign.
                return RelatedConnection != null && RelatedConnection != DatabaseConnection.CurrentItem && DetachedFromDb;
            }
        }

        public ICommand SwitchDocumentCommand { get; private set; }
        public ICommand TogglePinStatusCommand { get; private set; }
        public ICommand CloseAllButThisCommand { get; private set; }
        public ICommand CloseAllCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }
        public ICommand SwitchConnectionCommand { get; private set; }
        public ICommand ToggleDetachedModeCommand { get; private set; }

        public ICommand CloseAllFromThisConnectionCommand { get; private set; }
        public ICommand CloseAllFromDifferentConnectionsCommand { get; private set; }

        public bool IsMultiConnectionMode
        {
            get { return ConnectionMode == DocumentConnectionMode.MultipleConnection; }
        }

        protected DocumentViewModel()
        {
            SwitchDocumentCommand = new RelayCommand(p => SwitchDocument());
            TogglePinStatusCommand = new RelayCommand(p => TogglePinStatus(), p => TogglePinStatusAvailable);
            SwitchConnectionCommand = new RelayCommand(p => SwitchConnection(), p => ConnectionMode == DocumentConnectionMode.MultipleConnection);

            // This reads the virtual ConnectionMode before subclass constructors have run, so
            // overrides must answer from type alone, not from subclass fields.
            if (ConnectionMode != DocumentConnectionMode.NoConnection)
            {
                RelatedConnection = MainWindowModel.Instance.CurrentConnection;
            }
            CloseAllButThisCommand = new RelayCommand(p => MainWindowModel.Instance.CloseDocuments(x => x != this));
            // Both lambdas read RelatedConnection when the command executes, not when it is
            // created, so they follow later connection switches.
            CloseAllFromThisConnectionCommand = new RelayCommand(p => MainWindowModel.Instance.CloseDocuments(x => x.RelatedConnection == RelatedConnection));
            CloseAllFromDifferentConnectionsCommand = new RelayCommand(p => MainWindowModel.Instance.CloseDocuments(x => x.RelatedConnection != RelatedConnection));
            CloseAllCommand = new RelayCommand(p => MainWindowModel.Instance.CloseAllDocuments());
            CloseCommand = new RelayCommand(p => CloseDocument());
            ToggleDetachedModeCommand = new RelayCommand(p => ToggleDetachedMode());

            // Every instance gets a new GUID; the property is marked for XML persistence.
            ContentId = Guid.NewGuid().ToString();

            if (ConnectionMode == DocumentConnectionMode.MultipleConnection)
            {
                RelatedConnection = DatabaseConnection.CurrentItem;
            }
        }

        private void ToggleDetachedMode()
        {
            DetachedFromDb = !DetachedFromDb;
            // DocumentShouldBeVisible depends on DetachedFromDb, so the main window re-evaluates
            // which documents to show after the flip.
            MainWindowModel.Instance.HandleDocumentsSwitch();
        }

        private void SwitchConnection()
        {
            var model = new SwitchConnectionDialogModel(this, null);
            // The switch is applied only when the dialog returns true; cancelling leaves the
            // connection untouched.
            if (Dialog.SwitchConnection(model))
            {
                model.PerformSwitch();
            }
        }

        private void TogglePinStatus()
        {
            // The pin command opens the same connection-switch dialog; its availability check
            // matches SwitchConnectionCommand's condition.
            SwitchConnection();
        }

        public bool TogglePinStatusAvailable
        {
            get
            {
                return ConnectionMode == DocumentConnectionMode.MultipleConnection;
            }
        }

        private void SwitchDocument()
        {
            MainWindowModel.Instance.SwitchDocoument(this, true);
        }

        public virtual string ToolTipText
        {
            get { return ""; }
        }

        public virtual DocumentViewModel QueryDesignDocument
        {
            get { return this; }
        }

        public virtual DocumentViewModel SqlModelDocument
        {
            get { return this; }
        }

        public virtual DocumentViewModel TableDataDocument
        {
            get { return this; }
        }

        public virtual void HandleServerConnectionLoaded(ServerProjectItem server)
        {
            NotifyChangedConnectionProperties();
        }

        private bool _isVisible = true;

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                NotifyChanged("IsVisible");
            }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                // Unlike IsVisible, every set notifies and calls OnIsActiveChanged, even when the
                // value is unchanged.
                _isActive = value;
                NotifyChanged("IsActive");
                NotifyChanged("ToolTipText");
                OnIsActiveChanged();
            }
        }

        protected virtual void OnIsActiveChanged()
        {
        }

        /// <summary>
        /// Null means the document has no content key; ContentKey and ContentKeyNoConnection differ
        /// only in the flag passed here.
        /// </summary>
        public virtual string GetContentKey(bool includeConnection)
        {
            return null;
        }

        public string ContentKey
        {
            get { return GetContentKey(true); }
        }

        public string ContentKeyNoConnection
        {
            get { return GetContentKey(false); }
        }

        public virtual AppObject AssociatedAppObject
        {
            get { return null; }
        }

        public virtual string GetCloseConnectionWarning()
        {
            return null;
        }

        /// <summary>
        /// props are flat name/value pairs, so ("name", "Orders") yields map["name"] = "Orders"; a
        /// repeated name keeps the last value and an odd count throws on the final index.
        /// </summary>
        protected string CreateContentKey(bool includeConnection, string type, params string[] props)
        {
            var map = new Dictionary<string, string>();

            for (int i = 0; i < props.Length; i += 2)
                map[props[i]] = props[i + 1];

            // Connection keys are written after the pairs and overwrite any pair named
            // "connection" or "database"; the server name is lower-cased, the database name kept
            // as is.
            if (RelatedConnection != null && includeConnection)
            {
                map["connection"] = RelatedConnection.ServerItemName.ToLower();
                map["database"] = RelatedConnection.DatabaseName;
            }

            return PropertySerializer.Serialize(type, map);
        }

        [XmlElemAttribute()]
        public bool DetachedFromDb
        {
            get { return _detachedFromDb; }
            set
            {
                _detachedFromDb = value;
                NotifyChangedConnectionProperties();
            }
        }

        public bool CanBeDetachedFromDb
        {
            get { return ConnectionMode != DocumentConnectionMode.NoConnection; }
        }

        public bool DocumentShouldBeVisible
        {
            get
            {
                // Checks run in priority order; for example an attached, database-mode document on
                // database A while B is current falls through to the last branch and returns
                // false.
                if (MainWindowModel.Instance.HideDocuments)
                    return false;

                if (DetachedFromDb)
                    return true;

                if (ConnectionMode == DocumentConnectionMode.NoConnection)
                    return true;

                if (ConnectionMode == DocumentConnectionMode.ServerConnection && RelatedConnection != null)
                    return RelatedConnection.IsCurrentServerConnection;
                else
                {
                    return RelatedConnection == null || RelatedConnection.IsCurrentConnection;
                }
            }
        }

        public void LoadRelatedConnection(Dictionary<string, string> props)
        {
            // Expects the keys written by CreateContentKey, whose server name is already
            // lower-case; the cast throws if that project item is not a server.
            if (props.ContainsKey("connection") && props.ContainsKey("database"))
            {
                ServerProjectItem server = (ServerProjectItem)DatabaseProject.Instance.Items[props["connection"]];
                RelatedConnection = DatabaseProject.Instance.GetDatabaseProjectItem(server, props["database"]);
            }
            else
            {
                RelatedConnection = null;
            }

        }

        public virtual void SerializeToXml(XmlElement xml)
        {
            // Records the concrete runtime type name alongside the connection and the marked
            // properties.
            xml.SetAttribute("type", this.GetType().FullName);
            if (RelatedConnection != null)
            {
                XmlTool.AddChild(xml, "RelatedConnection").InnerText = RelatedConnection.ServerItemName;
                XmlTool.AddChild(xml, "RelatedDatabase").InnerText = RelatedConnection.DatabaseName;
            }

            XmlTool.SaveProperties(this, xml);
        }


        public virtual void DeserializeFromXml(XmlElement xml)
        {
            // Properties, including DetachedFromDb, load first so the visibility check below sees
            // both them and the resolved connection.
            XmlTool.LoadProperties(this, xml);
            XmlElement relatedConnEl = XmlTool.FindElement(xml, "RelatedConnection");
            XmlElement relatedDbEl = XmlTool.FindElement(xml, "RelatedDatabase");
            if (relatedConnEl != null && relatedDbEl != null)
            {
                // The server name was saved as is, so it is lower-cased here to match the
                // project's item keys.
                ServerProjectItem server = (ServerProjectItem)DatabaseProject.Instance.Items[relatedConnEl.InnerText.ToLower()];
                RelatedConnection = DatabaseProject.Instance.GetDatabaseProjectItem(server, relatedDbEl.InnerText);
            }
            else
            {
                RelatedConnection = null;
            }
            DeserializeFromXmlCustom(xml);

            // Hidden documents defer their after-load work instead of running it now.
            if (DocumentShouldBeVisible)
            {
                AfterDeserializeFromXml();
            }
            else
            {
                _missingCallAfterDeserialize = true;
            }
        }

        public virtual void DeserializeFromXmlCustom(XmlElement xml)
        {
        }

        public virtual void AfterDeserializeFromXml()
        {

        }

        public virtual DocumentConnectionMode ConnectionMode
        {
            get
            {
                return DocumentConnectionMode.MultipleConnection;
            }
        }

        [XmlElemAttribute()]
        public string ContentId { get; set; }

        public void CloseDocument()
        {
            MainWindowModel.Instance.CloseDocuments(x => x == this);
        }

        public void AfterConnectionSwitch()
        {
            if (_missingCallAfterDeserialize && DocumentShouldBeVisible)
            {
                AfterDeserializeFromXml();
                _missingCallAfterDeserialize = false;
                NotifyChanged("IsOnForeignConnection");
            }
            // A multi-connection document with no connection of its own follows the current
            // connection and so reacts to each switch.
            if (ConnectionMode == DocumentConnectionMode.MultipleConnection
                && RelatedConnection == null)
            {
                HandleConnectionSwitch();
            }
        }

        public virtual void HandleConnectionSwitch()
        {
            NotifyChanged("ToolTipText");
        }

        public virtual void HandleStructureChanged()
        {

        }

        public virtual bool? RequestReuse()
        {
            // Button indexes map to a tri-state result: true activates the existing window, false
            // opens a new one, and any other result, such as Cancel, gives null.
            const int ACTIVATE_WINDOW = 0;
            const int OPEN_NEW = 1;

            int? res = Dialog.ConfirmCustom("Requested data are already opened, do you want to activate existing window or open new one?",
                "Activate existing window", "Open new window", "Cancel");

            if (res == ACTIVATE_WINDOW)
            {
                return true;
            }
            else if (res == OPEN_NEW)
            {
                return false;
            }
            else return null;
        }

        public virtual string Image
        {
            get { return null; }
        }

        public virtual bool IsBusy
        {
            get { return false; }
        }

        public virtual bool IsModified
        {
            get { return false; }
        }

        public virtual bool ShouldSerializeToXml
        {
            get { return true; }
        }

        public bool WillBeClosedOnConnectionSwitch
        {
            // Same condition under which AfterConnectionSwitch calls HandleConnectionSwitch.
            get { return RelatedConnection == null && ConnectionMode == DocumentConnectionMode.MultipleConnection; }
        }

        public virtual void HandleHide()
        {

        }

        public virtual void HandleShow()
        {

        }

        public virtual void Close()
        {
        }

        public virtual void Open()
        {
        }

        public DatabaseConnection GetDatabaseConnection()
        {
            // Without its own connection the document uses the current global connection.
            if (RelatedConnection != null)
            {
                return DatabaseConnection.GetConnection(RelatedConnection);
            }
            else
            {
                return DatabaseConnection.Current;
            }
        }

        public ServerConnection GetServerConnection()
        {
            var conn = GetDatabaseConnection();
            // No database connection means no server connection either, so null is returned.
            if (conn == null)
                return null;

            return ServerConnection.Get(conn.Item.ServerItem);
        }


        protected string DatabaseToolTipText
        {
            get
            {
                var conn = GetDatabaseConnection();
                // Returns two joined lines such as "Database X" and "Server Y", or an empty string
                // when there is no connection.
                string database = "";
                string server = "";
                if (conn != null)
                {
                    database = conn.Item.DatabaseName;
                    server = conn.Item.Server;
                    return StringTool.JoinLines("Database " + database, "Server " + server);
                }
                else
                    return "";
            }
        }

        public virtual void MarkConnectionSwitched()
        {

        }

        public virtual void AddedToDocuments()
        {

        }


        public virtual bool SaveToFile()
        {
            return true;
        }

        public virtual void OnAppActivate()
        {
        }

        public virtual void AutoSaveTimerTick()
        {
        }

        public virtual void AllowDiscardChanges()
        {
        }


        public List<ServerProjectItem> SwitchServerList
        {
            get { return DatabaseProject.Instance.GetItems<ServerProjectItem>(); }
        }

        public List<DatabaseProjectItem> SwitchDatabaseList
        {
            get
            {
                // With no server selected the combo gets an empty list rather than null.
                return SwitchedServer?.Databases
                    ?? new List<DatabaseProjectItem>();
            }
        }

        public ServerProjectItem SwitchedServer
        {
            get
            {
                return _relatedServerWithNoDatabase
                    ?? RelatedConnection?.ServerItem;
            }
            set
            {
                // A null from the combo is ignored, so clearing the selection never drops the
                // connection.
                if (value == null)
                {
                    return;
                }

                var databases = value.Databases;
                // A server with databases switches to its first one; for example picking a server
                // with [db1, db2] sets RelatedConnection to db1. A server without databases is
                // only remembered, and RelatedConnection is left unchanged.
                if (!databases.Any())
                {
                    _relatedServerWithNoDatabase = value;
                }
                else
                {
                    _relatedServerWithNoDatabase = null;
                    RelatedConnection = databases[0];
                }

                // Writes arriving during a notification pass only update state; the switch side
                // effects run just for genuine user changes.
                if (_notifyPropertiesExecuted)
                    return;

                AfterComboBoxSwitch();

                // Refreshes the document list view so it reflects the new connection.
                MainWindowModel.Instance.DocumentListViewViewModel.Documents.Refresh();
            }
        }

        public DatabaseProjectItem SwitchedDatabase
        {
            get { return RelatedConnection; }
            set
            {
                if (value == null)
                    return;

                _relatedServerWithNoDatabase = null;
                RelatedConnection = value;
                if (_notifyPropertiesExecuted)
                    return;

                AfterComboBoxSwitch();

                MainWindowModel.Instance.DocumentListViewViewModel.Documents.Refresh();
            }
        }

        private void AfterComboBoxSwitch()
        {
            // A combo choice always detaches the document so it keeps this connection instead of
            // following the current one; then notifications, the switch mark and the switch
            // handler run in that order.
            DetachedFromDb = true;
            NotifyChangedConnectionProperties();
            MarkConnectionSwitched();
            HandleConnectionSwitch();
        }


        public DatabaseInfo RelatedStructure
        {
            get
            {

                // Uses the connection's structure when its DbConn is available, otherwise the
                // current global structure.
                return RelatedConnection?.DbConn?.Structure
                    ?? DatabaseConnection.CurrentStructure;
            }
        }
    }
}
