#region Using directives

using System;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;

#endregion

namespace TeldaVan.Core.AppObjects
{
	/// <summary>
	/// Tree object for a server connection stored in the project: editing, renaming and deleting
	/// the connection, and creating databases on the server.
	/// </summary>
	public class ServerAppObject : AppObject
	{
		public ServerProjectItem Item { get; private set; }

		public ServerAppObject(ServerProjectItem item)
		{
			Item = item;
		}

		/// <summary>
		/// Connection string to the server without a database, with the password and without the
		/// application options.
		/// </summary>
		public string ConnectionString
		{
			get { return Item.Connection.GenerateConnectionString(true, false, false); }
		}

		public override string DisplayName
		{
			get { return Item.ServerDisplayName; }
		}

		public override string Image
		{
			get { return "/Images/computersmall.png"; }
		}

		public override string ObjectType
		{
			get { return "Server"; }
		}

		public override bool QuickSearchTest(string text, bool allowContent = true)
		{
			return QuickSearchTest(text, DisplayName);
		}

		/// <summary>
		/// The dialog edits a copy, so cancelling leaves the stored connection untouched; it opens
		/// again while the input is incomplete.
		/// </summary>
		[PopupMenu("Edit connection", ImageName = "/Images/editsmall.png", GroupName = "3")]
		public void EditConnection()
		{
			var model = XmlTool.CloneUsingXml(Item.Connection);
			while (true)
			{
				if (!Injecting.Dialog.ShowConnectionDialog(model))
					return;
				if (model.TestFilled())
					break;
			}
			Item.Connection = model;
			DatabaseProject.Instance.SaveProjectItem(Item);
			MainWindowModel.Instance.SendMessage(new ConnectionListChanged());
			MainWindowModel.Instance.NotifyChangedStatus();
			Item.ServerConnection.RefreshDatabases();
		}

		/// <summary>
		/// Renames the display name only: database items refer to the server by its file name.
		/// </summary>
		public override string GetRenameSource()
		{
			return Item.ServerDisplayName;
		}

		public override void DoRename(string newName)
		{
			Item.Connection.DisplayName = newName;
			DatabaseProject.Instance.SaveProjectItem(Item);
			MainWindowModel.Instance.SendMessage(new ConnectionListChanged());
		}

		public override AppObjectDeletionMode DeletionMode
		{
			get { return AppObjectDeletionMode.DeleteLocalObject; }
		}

		/// <summary>
		/// Removes the connection and every database of it from the project; nothing on the server
		/// is touched.
		/// </summary>
		public override void DeleteLocalObject()
		{
			var current = MainWindowModel.Instance.CurrentConnection;
			if (current != null && current.ServerItemName == Item.Name)
				MainWindowModel.Instance.CurrentConnection = null;
			DatabaseProject.Instance.RemoveProjectItems<DatabaseProjectItem>(x => x.ServerItemName == Item.Name);
			DatabaseProject.Instance.RemoveProjectItem(Item);
			MainWindowModel.Instance.SendMessage(new ConnectionListChanged());
		}

		/// <summary>
		/// Creates an empty database; runs on a worker thread, the server's database list is then
		/// refreshed on the UI thread.
		/// </summary>
		public static void DoCreateDatabase(string connectionString, string dbname)
		{
			using (var sqlConnection = new SqlConnection(connectionString))
			{
				sqlConnection.Open();
				using (var sqlCommand = sqlConnection.CreateCommand())
				{
					sqlCommand.CommandText = String.Format("CREATE DATABASE [{0}]", dbname.Replace("]", "]]"));
					sqlCommand.ExecuteNonQuery();
				}
			}

			var project = DatabaseProject.Instance;
			if (project == null || Application.Current == null)
				return;
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				foreach (var server in project.GetItems<ServerProjectItem>().Where(x => new ServerAppObject(x).ConnectionString == connectionString))
					server.ServerConnection.RefreshDatabases();
			}));
		}
	}
}
