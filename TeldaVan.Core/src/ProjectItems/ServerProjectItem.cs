/*
 * A project item for a stored server connection. It persists a StoredConnection and exposes that
 * connection's server, display name, login, password text and key. ServerConnection.Get(this)
 * gives the live connection object, and its database list is mapped to per-database project items.
 * The risk level is looked up by name among the levels registered with ModuleManager.
 */
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.ProjectItems
{
    public class ServerProjectItem : ProjectItemBase
    {
        public ServerProjectItem(DatabaseProject project) : base(project)
        {
            // Connection must exist before ServerConnection.Get(this) is called. The result of
            // that call is discarded here.
            Connection = new StoredConnection();
            ServerConnection.Get(this);
        }

        [XmlThis]
        public StoredConnection Connection { get; set; }

        /// <summary>
        /// This property and SrvConn both return ServerConnection.Get(this) on each access.
        /// </summary>
        public ServerConnection ServerConnection
        {
            get
            {
                return ServerConnection.Get(this);
            }
        }

        public override string Extension
        {
            get
            {
                return "conn";
            }
        }

        public string Server
        {
            get
            {
                return Connection.Server;
            }
        }

        public string ServerDisplayName
        {
            get
            {
                return Connection.ServerDisplayName;
            }
        }

        public string LoginText
        {
            get
            {
                return Connection.LoginText;
            }
        }

        public string PasswordText
        {
            get
            {
                return Connection.PasswordText;
            }
        }

        public string ServerKey
        {
            get
            {
                return Connection.ServerKey;
            }
        }

        /// <summary>
        /// The display name gets a leading underscore. For example, "Local" produces the name
        /// component "_Local".
        /// </summary>
        public override object[] GetNameComponents()
        {
            return new object[] { "_" + Connection.ServerDisplayName };
        }

        /// <summary>
        /// The level is matched by Name against the registered levels. It is null when no level
        /// matches or when RiskLevel is not set to any registered name.
        /// </summary>
        public DatabaseRiskLevel RiskLevelObject
        {
            get
            {
                var level = Connection.RiskLevel;
                return ModuleManager.Instance.DatabaseRiskLevels.
                    FirstOrDefault(l => l.Name == level);
            }
        }

        /// <summary>
        /// A new list is built on every read, with one project item per database name reported by
        /// the live connection.
        /// </summary>
        public List<DatabaseProjectItem> Databases
        {
            get
            {
                return ServerConnection.Databases.
                    Select(x => DatabaseProject.Instance.GetDatabaseProjectItem(this, x)).ToList();
            }
        }

        public ServerConnection SrvConn
        {
            get
            {
                return ServerConnection.Get(this);
            }
        }

        public override string ToString()
        {
            return ServerDisplayName;
        }
    }
}
