/*
 * Shows a folder node under a server that lists the server's databases, with a count in its label
 * that follows the quick search. The file also holds TreeManager, which keeps the tree mode and
 * the selected and checked databases that the nodes share. The folder rebuilds its
 * DatabaseTreeNode children when a ServerConnectionLoaded message for its server arrives. It
 * refreshes and then expands itself on an UnpackServerConnection message. Filtering keeps the
 * folder visible when the server or any of its database names matches the search text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility.Injecting;
using ICSharpCode.TreeView;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.TreeModel
{
	public class DatabaseListTreeNode : TreeNodeBase
	{
		public override object Icon
		{
			get { return "/Images/foldersmall.png"; }
		}

		public override object Text
		{
			get { 
				if (ServerConnection.IsOk)
				{
					var names = GetDatabaseNames();
					var lastSearchText = _lastSearchText;
					// With a search active and the server itself not matching, only matching
					// database names are counted; for example, 5 databases with 2 matches give
					// "Databases (2)". Otherwise all names are counted.
					if (!string.IsNullOrEmpty(lastSearchText) && !Server.AppObject.QuickSearchTest(lastSearchText, true))
					{ 
						var dbs = AppObject.QuickSearchTest(lastSearchText, names);
						return string.Format("Databases ({0})", dbs.Count);
					}
					return string.Format("Databases ({0})", names.Count);
				}
				return "Databases";
			}
		}

		public ServerTreeNode Server;

		public DatabaseListTreeNode(TreeManager manager, ServerTreeNode server)
			: base(manager)
		{
			Server = server;
			LazyLoading = true;
			Messenger.Default.Register<ServerConnectionLoaded>(this, HandleServerConnectionLoaded);
			Messenger.Default.Register<UnpackServerConnection>(this, HandleUnpackServerConnection);			
		}

		async void HandleUnpackServerConnection(UnpackServerConnection obj)
		{
			// Every list node receives these messages, so each one ignores messages meant for
			// another server's connection.
			if (obj.Item != Server.Connection) return;
			await RefreshDatabases();
			IsExpanded = true;
		}

		void HandleServerConnectionLoaded(ServerConnectionLoaded obj)
		{
			if (obj.Item != Server.Connection) return;
			RaisePropertyChanged("Text");
			LoadChildren();
		}

		public ServerConnection ServerConnection
		{
			get { return Server.Connection.ServerConnection; }
		}

		List<string> GetDatabaseNames()
		{
			return ServerConnection.Databases;
		}

		protected override void LoadChildren()
		{
			// Expanded state is read before the children are cleared, so the rebuilt nodes can be
			// expanded again at the end.
			var lst = GetExpandedNodes();
			var conns = new List<DatabaseTreeNode>();
			if (DatabaseProject.Instance != null) // the project may be missing, e.g. in the designer
			{
				foreach (var database in GetDatabaseNames())
				{
					var item = DatabaseProject.Instance.GetDatabaseProjectItem(Server.Connection, database);
					conns.Add(new DatabaseTreeNode(Manager, item, Server));
				}
			}
			Children.Clear();
			Children.AddRange(conns);
			ExpandNodes(lst);
			PerformFilter(_lastSearchText);
		}

		[PopupMenu("Create database")]
		public async void NewDatabase()
		{	
			string dbname = Dialog.InputBox("Please type name of new database", "newdb");
			// A null result from the input box ends the command without creating anything.
			if (dbname == null) return;
			await Task.Run(() => ServerAppObject.DoCreateDatabase(Server.ServerAppObject.ConnectionString, dbname));
		}

		[PopupMenu("Refresh", ImageName = "/Images/refreshsmall.png")]
		public async Task RefreshDatabases() 
		{
			// IsLoading is set around the awaited refresh, so the node shows as loading while the
			// server's database list is fetched again.
			IsLoading = true;
			await ServerConnection.RefreshDatabases();
			IsLoading = false;
		}

		protected override void PerformFilterCore()
		{
			var dbs = GetDatabaseNames(); 
			var enabled = Server.AppObject.QuickSearchTest(_lastSearchText, true);
			
			if (dbs.Any(x => AppObject.QuickSearchTest(_lastSearchText, x)))
			{
				enabled = true;
			}
			
			DoPerformFilter(enabled, true);
		}
	}

	public class TreeManager
	{
		public TreeMode Mode;
		public DatabaseProjectItem SelectedDatabase;
		public event Action SelectedDatabaseChanged;
		public List<DatabaseProjectItem> CheckedDatabases = new List<DatabaseProjectItem>();

		/// <summary>
		/// CheckedDatabases is the list shared across the tree; its membership decides each node's
		/// check state.
		/// </summary>
		public bool IsCheckedDatabase(DatabaseProjectItem conn)
		{
			return CheckedDatabases.Contains(conn);
		}

		public void SetCheckedDatabase(DatabaseProjectItem connection, bool isChecked)
		{
			// Adding skips a database already in the list, so each one appears at most once;
			// unchecking removes it.
			if (isChecked && !CheckedDatabases.Contains(connection)) CheckedDatabases.Add(connection);
			if (!isChecked) CheckedDatabases.Remove(connection);
		}

		public void SetSelectedDatabase(DatabaseProjectItem connection)
		{
			SelectedDatabase = connection; 
			if (SelectedDatabaseChanged != null) SelectedDatabaseChanged();
		}
	}
}
