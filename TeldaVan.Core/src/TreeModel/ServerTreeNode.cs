/*
 * Tree node for one server connection. It shows the project databases on that server, then a node
 * listing all databases, then, outside ChooseMultipleConnections mode, a linked-server list node.
 * It listens on the default messenger for connection switches, to keep the current server bold,
 * and for its own connection finishing loading, to refresh its caption, colour and children. Its
 * expanded state is persisted in the project's key-value cache under a per-connection key.
 * Filtering keeps the server visible whenever any child matches, even when collapsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Messages;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using ICSharpCode.TreeView;
using DbShell.Driver.Common.AbstractDb;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.DbShellApi;

namespace TeldaVan.Core.TreeModel
{
	public class ServerTreeNode : TreeNodeBase
    {
        public readonly ServerProjectItem Connection;
        public readonly ConnectionRootTreeNode Model;
        public readonly DatabaseListTreeNode DatabaseListNode;
        public readonly LinkedServerListTreeNode LinkedServerListNode;

        public override object Icon
        {
            get
            {
                if (DatabaseListNode == null)
                {
					if (_connected)
						return "/Images/computersmall.png";
					else
						return "/Images/computer_disabledsmall.png";
                }
				else
					return "/Images/computersmall.png";
            }
        }

		bool _connected = false;

        /// <summary>
        /// With a working connection the caption is "Server (all/in project)". For example, 10
        /// databases on the server with 2 of them in the project gives "srv (10/2)". When a search
        /// text is active and the server itself fails the test, both counts are limited to database
        /// names that match the search.
        /// </summary>
        public override object Text
        {
            get
            {
                var conn = ServerConnection;
                if (conn.IsOk)
                {
                    string stext = _lastSearchText;
                    if (!String.IsNullOrEmpty(stext))
                    {
                        if (!AppObject.QuickSearchTest(stext, true))
                            return String.Format("{0} ({1}/{2})", Server,
                                AppObject.QuickSearchTest(stext, conn.Databases).Count, AppObject.QuickSearchTest(stext, GetInProjectDatabases()).Count);
                    }
                    return String.Format("{0} ({1}/{2})", Server, conn.Databases.Count, GetInProjectDatabases().Count);
                }
                return Server;
            }
        }

        /// <summary>
        /// Stores "1" or "0" so the next ServerTreeNode built for this connection restores the same
        /// state in its constructor.
        /// </summary>
        protected override void OnExpanding()
        {
            base.OnExpanding();
            DatabaseProject.Instance.KeyValueCache[ExpandedCacheKey] = "1";
        }

        protected override void OnCollapsing()
        {
            base.OnCollapsing();
            DatabaseProject.Instance.KeyValueCache[ExpandedCacheKey] = "0";
        }

        public override bool ShowTreePopupButton
        {
            get
            {
                return Manager.Mode == TreeMode.FullTree;
            }
        }


        /// <summary>
        /// LazyLoading defers LoadChildren until the node is expanded or a loaded-connection
        /// message arrives.
        /// </summary>
        public ServerTreeNode(TreeManager manager, ServerProjectItem conn, ConnectionRootTreeNode model):base(manager)
        {
            AppObject = new ServerAppObject(conn);
            Connection = conn;
            Model = model;
            DatabaseListNode = new DatabaseListTreeNode(manager, this);
            LinkedServerListNode = new LinkedServerListTreeNode(manager, this);
            LazyLoading = true;
            if (Manager.Mode == TreeMode.FullTree)
                IsBold = IsCurrent;

            Messenger.Default.Register<ConnectionSwitch>(this, HandleConnectionSwitch);
            // Only a stored "0" starts the node collapsed. Any other cached value leaves it
            // expanded.
            IsExpanded = DatabaseProject.Instance.KeyValueCache[ExpandedCacheKey] != "0";

            Messenger.Default.Register<ServerConnectionLoaded>(this, HandleServerConnectionLoaded);
        }

        /// <summary>
        /// The messenger delivers loads for every connection, so loads for other connection items
        /// are ignored.
        /// </summary>
        void HandleServerConnectionLoaded(ServerConnectionLoaded obj)
        {
            if (obj.Item != Connection)
                return;
            RaisePropertyChanged("Text");
            RaisePropertyChanged("RectangleColor");
            LoadChildren();
        }

        /// <summary>
        /// Keyed by connection name, so two connections with the same name share one stored
        /// expanded state.
        /// </summary>
        string ExpandedCacheKey { get { return "ExpandedServer_"+Connection.Name; } }

        void HandleConnectionSwitch(ConnectionSwitch obj)
        {
            if (Manager.Mode == TreeMode.FullTree)
                IsBold = IsCurrent;
        }

        public string Server { get { return Connection.ServerDisplayName; } }
        public string LoginText { get { return Connection.LoginText; } }
        public string PasswordText { get { return Connection.PasswordText; } }
        public string ServerKey { get { return Connection.Connection.ServerKey; } }
        /// <summary>
        /// When this connection has a ServerKey, servers match by key. Otherwise the current
        /// connection must refer to this exact project item.
        /// </summary>
        public bool IsCurrent
        {
            get
            {
                if (MainWindowModel.Instance.CurrentConnection == null)
                    return false;
                if (Connection.Connection.ServerKey != null)
                    return Connection.Connection.ServerKey == MainWindowModel.Instance.CurrentConnection.ServerKey;
                else
                    return Connection == MainWindowModel.Instance.CurrentConnection.ServerItem;
            }
        }

        /// <summary>
        /// Builds a fresh object on every read, separate from the AppObject set in the constructor.
        /// </summary>
        public ServerAppObject ServerAppObject
        {
            get { return new ServerAppObject(Connection); }
        }

        /// <summary>
        /// Lists names of project databases whose ServerItemName equals this connection's name, in
        /// project order.
        /// </summary>
        public List<string> GetInProjectDatabases()
        {
            List<string> res = new List<string>();
            foreach (var db in DatabaseProject.Instance.GetItems<DatabaseProjectItem>())
            {
                if (db.ServerItemName == Connection.Name)
                {
                    res.Add(db.DatabaseName);
                }
            }
            return res;
        }

        /// <summary>
        /// The loading indicator stays on while the connection re-reads its database list.
        /// </summary>
        [PopupMenu("Refresh status", ImageName = "/Images/refreshsmall.png")]
        public async void RefreshStatus()
        {
            IsLoading = true;
            await ServerConnection.RefreshDatabases();
            IsLoading = false;
        }

        public ServerConnection ServerConnection
        {
            get
            {
                return Connection.ServerConnection;
            }
        }

        /// <summary>
        /// Captures expanded paths before the rebuild and reapplies them afterwards. The last
        /// search text is then reapplied, so a reload keeps both expansion and filtering.
        /// </summary>
        protected override void LoadChildren()
        {
            var expanded = GetExpandedNodes();
            List<DatabaseTreeNode> dbnodes = new List<DatabaseTreeNode>();
            foreach (var db in DatabaseProject.Instance.GetItems<DatabaseProjectItem>())
            {
                if (db.ServerItemName == Connection.Name)
                {
                    dbnodes.Add(new DatabaseTreeNode(Manager, db, this));
                }
            }
            // Database nodes are ordered by name with String.Compare, ahead of the fixed list
            // nodes added next.
            dbnodes.Sort((a, b) => String.Compare(a.Database, b.Database));
            Children.Clear();
            Children.AddRange(dbnodes);
            Children.Add(DatabaseListNode);

            if (Manager.Mode != TreeMode.ChooseMultipleConnections)
                Children.Add(LinkedServerListNode);

            ExpandNodes(expanded,"");
            PerformFilter(_lastSearchText);
        }

        /// <summary>
        /// Passing testNotExpandedChildren as true lets a matching database keep its server visible
        /// even while the server is collapsed.
        /// </summary>
        protected override void PerformFilterCore()
        {
            DoPerformFilter(false, true);
        }

        /// <summary>
        /// Black marks a connection error. Otherwise the risk level's colour is used, and null
        /// hides the rectangle through RectangleColorVisible.
        /// </summary>
        public override string RectangleColor
        {
            get
            {
                if (ServerConnection.IsError)
                    return "Black";
                var risk = Connection.RiskLevelObject;
                return risk == null ? null : risk.Color;
            }
        }
    }
}
