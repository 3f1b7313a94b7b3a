/*
 * Tracks the database names on one server, with one shared instance per server project item.
 * Creating an instance starts loading the names in the background; Status moves from Connecting to
 * Ok or Error, listeners get ServerConnectionLoaded when the list changed, and the main window is
 * notified after every refresh.
 */
using TeldaVan.Core.ProjectItems;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Messages;
using System;
using GalaSoft.MvvmLight.Messaging;
using System.Threading.Tasks;
using System.Data.Common;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.Core.Project
{
    public class ServerConnection: IDisposable
    {
        static Dictionary<ServerProjectItem, ServerConnection> _existingConnections = new Dictionary<ServerProjectItem, ServerConnection>();

        public bool IsOk { get { return Status == ServerConnectionStatus.Ok; } }
        public bool IsError { get { return Status == ServerConnectionStatus.Error; } }
        public bool IsConnecting { get { return Status == ServerConnectionStatus.Connecting; } }
        public readonly ServerProjectItem Item;
        public List<string> Databases = new List<string>();
        /// <summary>
        /// Starts as Connecting, the enum's first value, and stays so until the first refresh
        /// completes.
        /// </summary>
        public ServerConnectionStatus Status;
        /// <summary>
        /// Task of the refresh in progress; null once it has finished.
        /// </summary>
        public Task RefreshTask;

        public ServerConnection(ServerProjectItem item)
        {
            Item = item;
            RefreshDatabases();
        }

        public static void CloseAllConnections()
        {
            foreach (var conn in _existingConnections.Values)
            {
                conn.Dispose();
            }
            _existingConnections.Clear();
        }

        public static Task RefreshDatabases(ServerProjectItem item)
        {
            return ServerConnection.Get(item).RefreshDatabases();
        }

        public static void RefreshAllDatabases()
        {
            foreach (var item in _existingConnections.Values)
                item.RefreshDatabases();
        }

        public Task RefreshDatabases()
        {
            RefreshTask = DoRefreshDatabases();
            return RefreshTask;
        }
        

        /// <summary>
        /// Compares against a copy of the list taken before the refresh. Any loading error gives an
        /// empty list and Error, which counts as a change when the previous list was not empty.
        /// </summary>
        async Task DoRefreshDatabases()
        {
            var oldDbs = new List<string>(Databases);
            try
            {
                var dbs = Databases = await Task.Run(()=>Item.Connection.LoadDatabaseNames(false));
                Status = ServerConnectionStatus.Ok;
            }
            catch
            {
                Databases = new List<string>();
                Status = ServerConnectionStatus.Error;
            }
            RefreshTask = null;
            if (!Databases.SequenceEqual(oldDbs))
            {
                Messenger.Default.Send<ServerConnectionLoaded>(new ServerConnectionLoaded(Item));
            }

            MainWindowModel.Instance.HandleServerConnectionLoaded(Item);
        }

        public void Dispose()
        {
            
        }

        /// <summary>
        /// Creates the instance on first request, which starts its first refresh.
        /// </summary>
        public static ServerConnection Get(ServerProjectItem item)
        {
            if (!_existingConnections.ContainsKey(item))
            {
                _existingConnections[item] = new ServerConnection(item);
            }
            return _existingConnections[item];
        }

        /// <summary>
        /// While the first load is pending, returns the running refresh or starts one; once Ok or
        /// Error, returns a completed task without reloading.
        /// </summary>
        public Task WantDatabases()
        {
            if (this.IsConnecting)
            {
                if (this.RefreshTask != null)
                {
                    return this.RefreshTask;
                }
                else
                {
                    return this.RefreshDatabases();
                }
            }
            return Task.FromResult((object)null);
        }

        public DbConnection OpenConnection()
        {
            var conn = new System.Data.SqlClient.SqlConnection(Item.Connection.GenerateConnectionString(true, false, true));
            conn.Open();
            return conn;
        }

        public IDatabaseFactory DatabaseFactory
        {
            get
            {
                return this.Item.Connection.DatabaseFactory;
            }
        }
    }
}
