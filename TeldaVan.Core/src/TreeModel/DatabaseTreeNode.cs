/*
 * Represents one database under a server, backed by a DatabaseProjectItem, and behaves according
 * to the TreeManager mode. In full-tree mode it loads the analysed structure as children, shows
 * the current connection in bold and switches to this database on activation. In the
 * multiple-choice mode it shows a check box that is mirrored into TreeManager's checked list.
 * Children are rebuilt from analysed data, including on each DatabaseStructureLoaded message.
 * Popup commands drop, recreate, include or remove databases, and the SQL Server commands run on a
 * background task.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.LocalDb;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Utility;
using ICSharpCode.TreeView;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.TreeModel
{
	public class DatabaseTreeNode : TreeNodeBase
	{
		public override object Icon
		{
			get
			{
				if (IsAnalysed) return "/Images/databasesmall.png";
				else return "/Images/database_disconnectedsmall.png";
			}
		}

		public override object Text
		{
			get { return Connection.DatabaseDisplayName; }
		}

		public readonly DatabaseProjectItem Connection;
		public readonly ServerTreeNode Server;

		public override bool IsDatabaseStructureLoaded
		{
			get { return Connection.HasAnalysedData && Manager.Mode == TreeMode.FullTree; }
		}

		public override bool ShowTreePopupButton
		{
			get { return Manager.Mode == TreeMode.FullTree; }
		}

		public DatabaseTreeNode(TreeManager manager, DatabaseProjectItem conn, ServerTreeNode server) : base(manager)
		{
			Connection = conn;
			Server = server;
			// Lazy loading is off in both choose modes, since LoadChildren adds children only in
			// full-tree mode.
			LazyLoading = Manager.Mode != TreeMode.ChooseSingleConnection && Manager.Mode != TreeMode.ChooseMultipleConnections;
			Messenger.Default.Register<ConnectionSwitch>(this, HandleConnectionSwitch);
			Messenger.Default.Register<ServerConnectionLoaded>(this, HandleServerConnectionLoaded);
			if (Manager.Mode == TreeMode.FullTree)
			{
				IsBold = IsCurrent;
			}
			AppObject = new DatabaseAppObject(Connection);
			Messenger.Default.Register<DatabaseStructureLoaded>(this, HandleStructureLoaded);
			Messenger.Default.Register<RowCountsLoaded>(this, HandleRowCountsLoaded);

			if (Manager.Mode == TreeMode.ChooseMultipleConnections)
			{
				// The check state comes from the manager, so a node rebuilt by a list reload keeps
				// its check.
				IsNodeChecked = Manager.IsCheckedDatabase(conn);	
			}
		}

		void HandleServerConnectionLoaded(ServerConnectionLoaded obj)
		{
			if (obj.Item != Server.Connection) return;
			RaisePropertyChanged("RectangleColor");
		}

		protected override async void LoadChildren()
		{
			if (Manager.Mode != TreeMode.FullTree) return;
			
			CallCreateChildrenCollections(DatabaseAnalysePhase.All);

			// When the structure has no recorded update time, an analysis starts unless one is
			// already running, with IsLoading acting as the guard.
			if (!Connection.AnalysedData.LastUpdateStructure.HasValue)
			{
				if (!IsLoading)
					await RefreshModelTask();
			}
		}

		async Task RefreshModelTask()
		{
			try
			{
				IsLoading = true;
				IsError = false;
				await DatabaseConnection.GetConnection(Connection).InitialAnalyse();
				IsError = false;
			}
			catch (Exception)
			{
				// On failure, LazyLoading is set back to true and the method returns before
				// rebuilding children; the finally block still clears IsLoading and refreshes the
				// icon.
				LazyLoading = true; IsError = true;
				return;
			}
			finally
			{
				IsLoading = false;
				RaisePropertyChanged("Icon");
			}
			// This line is reached only after a successful analysis, so the children are rebuilt
			// from the new structure.
			CallCreateChildrenCollections(DatabaseAnalysePhase.All);
		}

		[PopupMenu("Refresh model", ImageName = "/Images/refreshsmall.png")]
		public async void RefreshModel()
		{
			await RefreshModelTask();
		}

		protected override void OnAppObjectChanged()
		{
			
		}

		void HandleRowCountsLoaded(RowCountsLoaded obj)
		{
			if (obj.ProjectItem != Connection) return;
			// Only children of the "Tables" group are told to refresh their Text, and the handler
			// exits if that group has not been created yet.
			if (!_childNodesCollection.ContainsKey("Tables")) return;
			foreach (var item in _childNodesCollection["Tables"].Children)
			{
				item.RaisePropertyChanged("Text");	
			}
		}

		void HandleStructureLoaded(DatabaseStructureLoaded obj)
		{
			if (obj.ProjectItem != Connection) return;
			CallCreateChildrenCollections(obj.Phase);
			// Besides rebuilding the phase's children, a structure load refreshes the server's
			// database list and raises Icon and IsDatabaseStructureLoaded, so bindings pick up the
			// analysed state.
			Server.ServerConnection.RefreshDatabases();
			RaisePropertyChanged("Icon");
			RaisePropertyChanged("IsDatabaseStructureLoaded");
		}
		
		void CallCreateChildrenCollections(DatabaseAnalysePhase phase = DatabaseAnalysePhase.All)
		{
			var lst = GetExpandedNodes();
			CreateChildrenCollections(phase);
			ExpandNodes(lst);			
		}

		void HandleConnectionSwitch(ConnectionSwitch obj)
		{
			if (Manager.Mode == TreeMode.FullTree)
			{
				IsBold = IsCurrent;	
			}
		}

		public bool IsCurrent
		{
			get { return Connection.IsCurrentConnection; }
		}

		public string Database
		{
			get { return Connection.Database; }
		}

		public bool IsLoaded
		{
			get { return Connection.IsLoaded; }
		}

		public bool IsAnalysed
		{
			get { return Connection.IsAnalysed; }
		}

		public bool IsInProject 
		{
			get { return !Connection.IsOnTheFly; }
			set
			{
			}
		}

		public string RiskLevel
		{
			get { return Connection.RiskLevel; }
		}

		public string RiskLevelColor 
		{
			get { return DatabaseRiskLevel.GetColor(Connection.RiskLevel); }
		}
		
		public override void ActivateItem(RoutedEventArgs e)
		{
			// Activation switches the current connection only in full-tree mode; marking the event
			// handled stops it from routing further.
			if (Manager.Mode != TreeMode.FullTree) return;
			DatabaseConnection.Switch(Connection);
			e.Handled = true;
		}

		[PopupMenuEnabled("Include in project")]
		public bool IncludeInProjectEnabled()
		{
			return Connection.IsOnTheFly;
		}

		[PopupMenu("Include in project", MultiMode = MultipleMode.Sequencable, GroupName = "3")]
			public void IncludeInProject() { IncludeInProject(Connection); }

		
		[PopupMenu("Drop database", GroupName = "3")]
		public async void DropDatabase() 
		{
			if (Dialog.Confirm(string.Format("Really DELETE database {0} with all containing data?", Database)))
			{
				// Removes the database from the project after dropping it, so a failed drop
				// leaves it in the project.
				await Task.Run(() => DoDropDatabase());
				if (RemoveFromProjectEnabled()) DoRemoveFromProject();
			}
		}

		/// <summary>
		/// Doubles each closing bracket so the name can sit inside [ ] in the T-SQL below; for
		/// example, a]b becomes [a]]b]. A null name stays null.
		/// </summary>
		static string QuoteName(string name)
		{
			return name == null ? null : name.Replace("]", "]]");
		}

		void DoDropDatabase()
		{
			using (var sqlConnection = new SqlConnection(Connection.GetConnection().GenerateConnectionString(true, false, true)))
			{
				sqlConnection.Open();
				using (var sqlCommand = sqlConnection.CreateCommand())
				{
					// SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects other
					// sessions, and USE master moves this session off the target before the DROP.
					sqlCommand.CommandText = string.Format("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;USE master;DROP DATABASE [{0}]", QuoteName(Database));
					sqlCommand.ExecuteNonQuery();
				}
			}
		}

		[PopupMenu("Recreate database", MultiMode = MultipleMode.NativeMulti, GroupName = "3")]
		public async void RecreateDatabase(object[] objs)
		{
			// The confirmation shows the count and lists each selected database name on its own
			// line.
			if (Dialog.Confirm(string.Format("Really DELETE {0} databases with all containing data and create new empty database?\n{1}", objs.Length, objs.Cast<DatabaseTreeNode>().Select(node => node.Database).CreateDelimitedText("\n"))))
			{
				await Task.Run(() => DoRecreateDatabase(objs));
			}
		}

		static void DoRecreateDatabase(object[] objs)
		{
			// Groups the selected nodes by server and uses each server's own connection.
			foreach (var group in objs.Cast<DatabaseTreeNode>().GroupBy(n => n.Server))
			using (var sqlConnection = new SqlConnection(group.Key.ServerAppObject.ConnectionString))
			{
				sqlConnection.Open();
				foreach (DatabaseTreeNode node in group)
				{
					using (var sqlCommand = sqlConnection.CreateCommand())
					{
						// Each database is dropped and then created again under the same name,
						// leaving it empty.
						sqlCommand.CommandText = string.Format("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;USE master;DROP DATABASE [{0}];CREATE DATABASE [{0}]", QuoteName(node.Database));
						sqlCommand.ExecuteNonQuery();
					}			 
				} 
			}
		}

		[PopupMenuEnabled("Remove from project")]
		public bool RemoveFromProjectEnabled()
		{
			return !Connection.IsOnTheFly;
		}

		[PopupMenu("Remove from project", MultiMode = MultipleMode.NativeMulti, GroupName = "3")]
			public void RemoveFromProject(object[] objs) 
		{
			if (Dialog.Confirm("Really remove " + objs.Length + " databases from project?"))
			{
				// Every selected node is removed first, and then a single ConnectionListChanged
				// message makes root nodes rebuild their lists.
				foreach (DatabaseTreeNode node in objs)
				{
					DatabaseProject.Instance.RemoveProjectItem(node.Connection);	
				}
				MainWindow.MainWindowModel.Instance.SendMessage(new ConnectionListChanged());
			}
		}

		void DoRemoveFromProject() 
		{
			// This is the single-database form of RemoveFromProject, used by DropDatabase.
			DatabaseProject.Instance.RemoveProjectItem(Connection);
			MainWindow.MainWindowModel.Instance.SendMessage(new ConnectionListChanged());
		}

		void IncludeInProject(DatabaseProjectItem source)
		{
			DatabaseProject.Instance.AddDatabaseConnection(source);
		}

		public override string RectangleColor
		{
			get 
			{
				return Connection.RectangleColor;
			}
		}

		public override void NotifySelected()
		{
			// Selecting the node makes this database the manager's SelectedDatabase and raises
			// SelectedDatabaseChanged.
			Manager.SetSelectedDatabase(Connection);
		}

		public override DatabaseProjectItem GetRelatedDatabase()
		{
			return Connection;
		}

		protected override void OnExpanding()
		{
			base.OnExpanding();
		}

		protected override void PerformFilterCore()
		{
			// Visibility here depends only on whether the server matches the search text; the
			// database's own name is not tested.
			DoPerformFilter(Server.AppObject.QuickSearchTest(_lastSearchText, true), false);
		}

		public override bool CheckBoxVisible
		{
			get { return Manager.Mode == TreeMode.ChooseMultipleConnections; }
		}

		public override void OnIsNodeCheckedChanged()
		{
			base.OnIsNodeCheckedChanged();
			// Keeps TreeManager.CheckedDatabases in step with the check box, after the base
			// handling has run.
			Manager.SetCheckedDatabase(Connection, IsNodeChecked);
		}
	}
}
