/*
 * Represents one linked server under a server node and lists the databases reachable through it.
 * RefreshDatabases, which also serves as the popup Refresh, clears the children and fetches the
 * database names on a worker thread. For each name it looks up a project item by the server
 * connection, the linked server name and the database name, then adds a DatabaseTreeNode.
 * Connection or query errors produce an empty list.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common;
using DbShell.Driver.SqlServer;
using ICSharpCode.TreeView;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TeldaVan.Core.TreeModel
{
    public class LinkedServerTreeNode : TreeNodeBase
    {
        public readonly ServerTreeNode Server;
        /// <summary>
        /// Set once in the constructor; it supplies the label and runs the database-name query.
        /// </summary>
        private SqlServerLinkedServer _linked;

        public LinkedServerTreeNode(TreeManager manager, ServerTreeNode server, SqlServerLinkedServer linked) : base(manager)
        {
            Server = server;
            _linked = linked;
            LazyLoading = true;
        }
        public override object Text
        {
            get { return _linked.Name; }
        }
        public override object Icon
        {
            get { return "/Images/serversmall.png"; }
        }

        protected override void LoadChildren()
        {
            RefreshDatabases();
        }

        [PopupMenu("Refresh", ImageName = "/Images/refreshsmall.png")]
        public async void RefreshDatabases()
        {
            Children.Clear();
            IsLoading = true;
            // IsLoading stays true while the worker thread reads the names; the children are added
            // after the await returns.
            var list = await Task.Run(() => GetDatabaseNames());
            foreach (var name in list)
            {
                // The lookup combines the owning server's connection with the linked server's name
                // and the database name.
                DatabaseProjectItem dbItem = DatabaseProject.Instance.GetDatabaseProjectItem(this.Server.Connection, _linked.Name, name);
                // The new database node receives the owning ServerTreeNode, not this linked-server
                // node.
                Children.Add(new DatabaseTreeNode(Manager, dbItem, Server));
            }
            IsLoading = false;
        }

        private List<string> GetDatabaseNames()
        {
            try
            {
                // The connection is opened to the owning server, and the linked server is queried
                // through it.
                using (var connection = Server.ServerConnection.OpenConnection())
                {
                    return _linked.GetDatabases(connection);
                }
            }
            catch
            {
                return new List<string>();
            }
        }

        protected override void PerformFilterCore()
        {
            // Filtering uses the owning server's app object quick-search result, the same rule as
            // the linked-server folder.
            DoPerformFilter(Server.AppObject.QuickSearchTest(_lastSearchText, true), false);
        }
    }
}
