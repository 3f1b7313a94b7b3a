/*
 * Wraps a user widget project item: designing it is the default action, opening it runs a detached
 * miner against the current database connection, and its SQL script is the raw widget content. It
 * also reloads widget lists, groups favorites under Widgets and supplies target and type text.
 */
#region Using directives

using System.Collections.Generic;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetMiners;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class WidgetAppObject : FileAppObject
	{
		public WidgetAppObject(UserWidgetProjectItem item) : base(item)
		{
		}

		public UserWidgetProjectItem Item
		{
			get { return (UserWidgetProjectItem) _item; }
		}

		[PopupMenu("Design", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/object_design_small.png", RequiredFeature = "widget_designer")]
		public void OpenDesigner()
		{
			MainWindowModel.Instance.OpenContentProjectItem(Item, new WidgetDesignerModel());
		}

		public override void DefaultAction()
		{
			OpenDesigner();
		}

		public override string Image
		{
			get { return @"/Images/widget_small.png"; }
		}

		public override void ReloadProjectItemsViewModel()
		{
			MainWindowModel.Instance.ReloadProjectItemLists<UserWidgetProjectItem>();
		}

		public override string FavoriteDefaultGroupName
		{
			get
			{
				return "Widgets";
			}
		}

		public override string GetCoveringObjectKey()
		{
			return PropertySerializer.Serialize("widget", new[]
				{
					"name", Item.Name
				});
		}

		public override string ObjectType
		{
			get { return "Widget"; }
		}

		public string TargetText
		{
			get
			{
				// Widgets with no target show null instead of reading TargetText from a missing
				// target.
				if (Item.Target == null)
				{
					return null;
				}

				return Item.Target.TargetText;
			}
		}

		public string TypeText
		{
			get
			{
				// For a widget type X this gives "Widget/X".
				return "Widget/" + Item.Definition.WidgetType;
			}
		}

		public override string GetDefaultPredefinedSqlTemplate()
		{
			return "SCRIPT";
		}

		public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
		{
			// SCRIPT is the only template handled; it writes the item content unchanged, and other
			// names write nothing.
			switch (template)
			{
				case "SCRIPT":
					dmp.WriteRaw(Item.Content);
					break;
			}
		}

		[PopupMenuEnabled("Open")]
		public bool OpenWidgetEnabled()
		{
			// The Open command is enabled only when a target exists and that target is a database.
			return Item.Target != null && Item.Target.IsDatabase;
		}

		[PopupMenu("Open", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/runsmall.png")]
		public void OpenWidget()
		{
			var ii = new UserWidgetMiner(Item);

			// The detail view receives a single DatabaseAppObject built from
			// DatabaseConnection.CurrentItem.
			ii.OpenDetailDetached(new List<AppObject>
				{
					new DatabaseAppObject(DatabaseConnection.CurrentItem),
				});
		}
	}
}
