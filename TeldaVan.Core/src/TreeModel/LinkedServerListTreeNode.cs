/*
 * Lists the linked servers of a server as a lazily loaded folder node. Expanding the folder or
 * choosing Refresh clears the children and queries the linked servers on a worker thread over a
 * new connection. After the await, the node adds one LinkedServerTreeNode per result. Any failure
 * while connecting or querying yields an empty list, so the folder simply shows no children.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Project;
using DbShell.Driver.Common;
using DbShell.Driver.SqlServer;
using ICSharpCode.TreeView;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TeldaVan.Core.TreeModel
{
    public class LinkedServerListTreeNode : TreeNodeBase
    {
        public ServerTreeNode Server;

        public LinkedServerListTreeNode(TreeManager manager, ServerTreeNode server) : base(manager)
        {
            Server = server;
            LazyLoading = true;
        }
        public override object Text
        {
            get { return "Linked servers"; }
        }
        public override object Icon
        {
            get { return "/Images/foldersmall.png"; }
        }

        protected override void LoadChildren()
        {
            RefreshServers();
        }
        [PopupMenu("Refresh", ImageName="/Images/refreshsmall.png")]
        public async void RefreshServers()
        {
            Children.Clear();
            IsLoading = true;
            // Task.Run keeps the database query off the UI thread; IsLoading stays true until the
            // awaited results have been added.
            var list = await Task.Run(() => GetLinkedServers());
            foreach (var serv in list)
            {
                Children.Add(new LinkedServerTreeNode(Manager, Server, serv));
            }
            IsLoading = false;
        }

        private List<SqlServerLinkedServer> GetLinkedServers()
        {
            try
            {
                // The using block closes the connection once the list has been read.
                using (var connection = Server.ServerConnection.OpenConnection())
                {
                    return SqlServerLinkedServer.GetLinkedServers(connection);
                }
            }
            catch
            {
                return new List<SqlServerLinkedServer>();
            }
        }

        protected override void PerformFilterCore()
        {
            // Filtering passes the owning server's app object quick-search result for the last
            // search text instead of testing this folder's own label.
            DoPerformFilter(Server.AppObject.QuickSearchTest(_lastSearchText, true), false);
        }
    }
}
