/*
 * Keeps the recently used databases per server for display: RecentDatabaseManager holds one
 * RecentServerItem per server item name, each listing its databases most recent first, and stored
 * names are resolved back to project items on demand.
 */
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.ProjectItems;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.Project
{
    public class RecentDatabaseItem
    {
        private DatabaseProjectItem _databaseItem;
        private bool _databaseItemLoaded = false;

        [XmlElem]
        public string Connection { get; set; }

        [XmlElem]
        public string LinkedServer { get; set; }

        [XmlElem]
        public string Database { get; set; }

        /// <summary>
        /// Looked up once; the flag is kept apart from the value so a lookup that found nothing is
        /// remembered too.
        /// </summary>
        public DatabaseProjectItem DatabaseItem
        {
            get
            {
                if (!_databaseItemLoaded)
                {
                    _databaseItem = DatabaseProject.Instance.GetConnectionItem(Connection, LinkedServer, Database);
                    _databaseItemLoaded = true;
                }
                return _databaseItem;
            }
        }
    }

    public class RecentServerItem
    {
        [XmlElem]
        public string ItemName { get; set; }

        public string ServerDisplayName { get; set; }

        /// <summary>
        /// At most the first three entries: three of five, or both of two.
        /// </summary>
        public List<RecentDatabaseItem> DisplayRecentDatabases
        {
            get
            {
                return RecentDatabases.GetRange(0, Math.Min(3, RecentDatabases.Count));
            }
        }

        /// <summary>
        /// Resolved by name on every access; null when the item is missing or is not a server item.
        /// </summary>
        public ServerProjectItem ServerItem
        {
            get
            {
                 return DatabaseProject.Instance.Items.Get(ItemName) as ServerProjectItem;
            }
        }

        [XmlCollection(typeof(RecentDatabaseItem))]
        public List<RecentDatabaseItem> RecentDatabases { get; private set; } = new List<RecentDatabaseItem>();
    }

    public class RecentDatabaseManager
    {
        [XmlCollection(typeof(RecentServerItem))]
        public List<RecentServerItem> RecentData { get; private set; } = new List<RecentServerItem>();

        /// <summary>
        /// One entry per server item in the project, sorted by display name. Servers with history
        /// reuse their stored entry with a refreshed display name; others get a new empty entry
        /// that is not added to RecentData.
        /// </summary>
        public List<RecentServerItem> DisplayRecentServers
        {
            get
            {
                var all = DatabaseProject.Instance.GetItems<ServerProjectItem>();
                all.Sort((a, b) => String.Compare(a.ServerDisplayName, b.ServerDisplayName));
                var res = new List<RecentServerItem>();
                foreach (var item in all)
                {
                    var recent = RecentData.FirstOrDefault(x => x.ItemName == item.Name);
                    if (recent != null)
                    {
                        recent.ServerDisplayName = item.ServerDisplayName;
                    }
                    else
                    {
                        recent = new RecentServerItem() { ServerDisplayName = item.ServerDisplayName, ItemName = item.Name};
                    }
                    res.Add(recent);
                }
                return res;
            }
        }
        


        /// <summary>
        /// Moves the database to the front of its server's list: any entry with the same linked
        /// server, database and server name is removed and a new one is inserted at index 0, so
        /// adding B to [A, B] gives [B, A]. A server seen for the first time gets a new entry, and
        /// the list length is not limited here.
        /// </summary>
        public void AddRecentDatabase(DatabaseProjectItem db)
        {
            var server = db.ServerItem;
            var srv = RecentData.FirstOrDefault(x => x.ItemName == server.Name);
            if (srv == null)
            {
                srv = new RecentServerItem() { ServerDisplayName = server.ServerDisplayName, ItemName = server.Name };
                RecentData.Add(srv);
            }

            srv.RecentDatabases.RemoveAll(x => x.LinkedServer == db.LinkedServerName && x.Database == db.DatabaseName && x.Connection == db.ServerItemName);
            srv.RecentDatabases.Insert(0, new RecentDatabaseItem()
            {
                Connection = db.ServerItemName,
                Database = db.DatabaseName,
                LinkedServer = db.LinkedServerName
            });
            
        }
    }

}
