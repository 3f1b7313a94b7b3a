#region Using directives

using System.Collections.Generic;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Widgets.UserWidgets;

#endregion

namespace TeldaVan.Core.AppObjects
{
	/// <summary>
	/// Tree object for one database of a server; it is also the target object of database user
	/// widgets.
	/// </summary>
	public class DatabaseAppObject : AppObject
	{
		public DatabaseProjectItem Item { get; private set; }

		public DatabaseAppObject(DatabaseProjectItem item)
		{
			Item = item;
			Connection = item;
		}

		public override string DisplayName
		{
			get { return Item.DatabaseDisplayName; }
		}

		public override string Image
		{
			get { return "/Images/databasesmall.png"; }
		}

		public override string ObjectType
		{
			get { return "Database"; }
		}

		public override bool QuickSearchTest(string text, bool allowContent = true)
		{
			return QuickSearchTest(text, Item.DatabaseName);
		}

		/// <summary>
		/// Only databases saved in the project can be keyed (and so put into favorites).
		/// </summary>
		public override string GetCoveringObjectKey()
		{
			if (Item.IsOnTheFly)
				return null;
			return PropertySerializer.Serialize("connection", "name", Item.Name);
		}

		public override string FavoriteDefaultGroupName
		{
			get { return Item.IsOnTheFly ? null : "Databases"; }
		}

		public override void DefaultAction()
		{
			DatabaseConnection.Switch(Item);
		}

		[PopupMenuEnabled("Edit database properties")]
		public bool EditConnectionEnabled()
		{
			return !Item.IsOnTheFly;
		}

		/// <summary>
		/// The connection dialog shows the database's cascaded connection; the risk level and
		/// replacements are the database's own settings and are stored back into its item.
		/// </summary>
		[PopupMenu("Edit database properties", ImageName = "/Images/editsmall.png", GroupName = "3")]
		public void EditConnection()
		{
			var model = Item.GetConnection();
			if (!Injecting.Dialog.ShowConnectionDialog(model))
				return;
			Item.RiskLevel = model.RiskLevel;
			Item.Replacements = new Dictionary<string, string>(model.Replacements);
			DatabaseProject.Instance.SaveProjectItem(Item);
			MainWindowModel.Instance.SendMessage(new ConnectionListChanged());
			MainWindowModel.Instance.NotifyChangedStatus();
		}

		[PopupMenu("Open in new window", ImageName = "/Images/window_small.png", GroupName = "3")]
		public void OpenInNewWindow()
		{
			Item.OpenConnectionInNewWindow();
		}

		public override bool IsCompatibleWithTarget(UserWidgetTarget target)
		{
			return target != null && target.IsDatabase;
		}

		/// <summary>
		/// A database widget needs no initialization; an empty (not null) text lets its query run.
		/// </summary>
		public override string GetUserWidgetSqlInitialization()
		{
			return "";
		}

		public override string UserWidgetTargetCacheKey
		{
			get { return UserWidgetTarget.FromDatabase().ContentId; }
		}

		public override UserWidgetTarget GetDefaultUserWidgetTarget()
		{
			return UserWidgetTarget.FromDatabase();
		}
	}
}
