/*
 * Wraps a SQL script project item for the object tree, popup menus and details pane. The
 * constructor reads the editor type from the script content once. That cached type, together with
 * MainWindowModel's portable view checks, picks the icon, the default action and which commands
 * are visible or enabled. Data commands delegate to the item's portable view form. Multi-selection
 * commands gather that form from every selected SqlScriptAppObject. The SCRIPT template writes the
 * script text unchanged as a single command.
 */
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;



namespace TeldaVan.Core.AppObjects
{
	public class SqlScriptAppObject : ContentBasedAppObject
	{
		/// <summary>
		/// Set once from the content at construction, so later edits to the script do not change
		/// the icon, default action or sync menu visibility of this object.
		/// </summary>
		private EditorInfoType _editorType;
		public SqlScriptAppObject(SqlScriptProjectItem item)
			: base(item)
		{
			_editorType = EditorInfoTool.ExtractEditorType(item.Content);
		}
		public SqlScriptProjectItem Item
		{
			// The constructor hands the base a SqlScriptProjectItem, which this cast relies on.
			get { return (SqlScriptProjectItem)_item; }
		}


		public string Script
		{
			get
			{
				return Item.Content;
			}
		}
		public string ScriptReplaced
		{
			get
			{
				return DatabaseConnection.ReplaceScriptVariables(Item.Content);
			}
		}
		public string ScriptWithoutComments
		{
			get
			{
				return DatabaseConnection.CurrentDialect.StripComments(Item.Content);
			}
		}
		public string ScriptReplacedWithoutComments
		{
			get
			{
				// Comments are stripped before variables are replaced, so variable markers inside
				// comments disappear instead of being expanded.
				return DatabaseConnection.ReplaceScriptVariables(DatabaseConnection.CurrentDialect.StripComments(Item.Content));
			}
		}



		[PopupMenu("Open SQL", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/editsmall.png", GroupName = "1", Weight = MenuWeights.Edit1)]
		public void OpenSql()
		{
			// The current single database is read before the editor opens; the returned content
			// model is cast to SqlViewModel and initialized with it.
			var connection = MainWindowModel.Instance.CurrentSingleDatabase;
			((SqlViewModel)MainWindowModel.Instance.OpenContentProjectItem(Item, new SqlViewModel())).InitializeSingleDb(connection, false);
		}
		[PopupMenuVisible("Edit data sync...")]
		public bool EditSyncDefinitionVisible()
		{
			// Needs both the licensed feature and a script whose editor type is RelatedDataSync.
			return Licensing.HasFeature(Features.RelatedDataSync) && _editorType == EditorInfoType.RelatedDataSync;
		}
		[PopupMenu("Edit data sync...", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/datasync_small.png", GroupName = "1", Weight = MenuWeights.Edit1)]
		public void EditSyncDefinition()
		{
			MainWindowModel.Instance.OpenContentProjectItem(Item, new RelatedDataSync.RelatedDataSyncViewModel());
		}
		[PopupMenu("Open Data", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/table_datasmall.png", Weight = MenuWeights.OpenData, GroupName = "1")]
		public void OpenData()
		{
			Item.AsPortableView.OpenData(null);
		}
		[PopupMenuEnabled("Open Data")]
		public bool OpenDataEnabled()
		{
			return IsValidPortableView;
		}

		[PopupMenuEnabled("Save to local storage")]
		public bool SaveToLocalStorageEnabled()
		{
			return IsValidPortableView;
		}
		[PopupMenu("Save to local storage", MultiMode = MultipleMode.NativeMulti, ImageName = "/Images/cdltablesmall.png", RequiredFeature = Features.StorageSave)]
		public void SaveToLocalStorage(object[] objs)
		{
			// Non-script objects in the selection are dropped; each remaining one is mapped to its
			// portable view and the whole array goes to this item's portable view.
			Item.AsPortableView.SaveToLocalStorage(objs.OfType<SqlScriptAppObject>().Select(x => x.Item.AsPortableView).ToArray());
		}

		[PopupMenuEnabled("Quick export")]
		public bool ExportEnabled()
		{
			return IsValidPortableView;
		}

		[PopupMenu("Quick export", MultiMode = MultipleMode.NativeMulti, ImageName = "/Images/quick_export_small.png", Weight = MenuWeights.ExportData, GroupName = "1")]
		public void QuickExport(object[] objs)
		{
			// Same selection filtering as SaveToLocalStorage, passed on to the quick export.
			Item.AsPortableView.QuickExport(objs.OfType<SqlScriptAppObject>().Select(x => x.Item.AsPortableView).ToArray());
		}


		public override void GetPredefinedSqlTemplates(HashSet<string> templates)
		{
			base.GetPredefinedSqlTemplates(templates);
			// The set ignores duplicates, so adding SCRIPT after the base call is harmless if it
			// is already present.
			templates.Add("SCRIPT");
		}
		public override string GetDefaultPredefinedSqlTemplate()
		{
			return "SCRIPT";
		}
		public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
		{
			// Any other template name writes nothing from this override.
			if (template == "SCRIPT")
			{
				var item = (SqlScriptProjectItem)_item;
				dmp.WriteRaw(item.Content);
				// The whole script is written raw as one command, with no splitting and no
				// variable replacement.
				dmp.EndCommand();
			}
		}

		public bool IsValidPortableView
		{
			get
			{
				return MainWindowModel.Instance.IsValidPortableView(Item);
			}
		}
		public bool IsPortableView
		{
			get
			{
				return MainWindowModel.Instance.IsPortableView(Item);
			}
		}
		public override string Image
		{
			get
			{
				// Priority order: sync definition first, then a valid portable view, then an
				// invalid one (crossed icon), else the plain SQL icon.
				if (_editorType == EditorInfoType.RelatedDataSync)
					return "/Images/datasync_small.png";
				else if (IsValidPortableView)
					return "/Images/table_datasmall.png";
				else if (IsPortableView)
					return "/Images/table_data_cross_small.png";
				else
					return "/Images/sqlsmall.png";
			}
		}
		public override void DefaultAction()
		{
			// Uses the same priority as Image: sync editor, then data view, then the SQL editor as
			// fallback.
			if (_editorType == EditorInfoType.RelatedDataSync)
				EditSyncDefinition();
			else if (IsValidPortableView)
				OpenData();
			else
				OpenSql();
		}

		public override void ReloadProjectItemsViewModel()
		{
			MainWindowModel.Instance.ReloadProjectItemLists<SqlScriptProjectItem>();
		}
		public override void GetColumnsOrParams(List<ColumnOrParamAppObject> lst)
		{
			// Scripts that are not valid portable views leave lst unchanged.
			if (MainWindowModel.Instance.IsValidPortableView(Item))
			{
				Item.AsPortableView.GetColumnsOrParams(lst);
			}
		}
		public override void GetDetails(DetailsView.DetailWidgetCollection detailCollection, IShellContext context, StringBuilder errorsSb, bool multipleObjects)
		{
			base.GetDetails(detailCollection, context, errorsSb, multipleObjects);
			List<ColumnOrParamAppObject> cols = GetColumnsOrParams();
			// The number of collected columns is passed to the Columns widget miner.
			detailCollection.Add(new Widgets.WidgetMiners.ColumnsLikeGridWidgetMiner("Columns", "/Images/columnsmall.png", cols.Count));
		}
		public override string FavoriteDefaultGroupName
		{
			get { return "SQL"; }
		}
		public override string GetCoveringObjectKey()
		{
			// The "sqlScript" tag keeps this key distinct from the portable view key for the same
			// item name.
			return PropertySerializer.Serialize("sqlScript", "name", Item.Name);
		}
		public override string ObjectType
		{
			get
			{
				return "SQL script";
			}
		}
	}
}
