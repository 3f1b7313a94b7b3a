/*
 * Exposes a SQL script project item as a table-like object whose rows come from the script text
 * used as a subquery. Its structure comes from asking the current connection for the query result
 * shape after script variables are replaced. Column count and the column objects are built from
 * that structure. Opening data goes through the base OpenData path with a PortableViewViewModel.
 * ShouldBeAnalysed caches the prolog's IsView flag on first read.
 */
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Widgets.WidgetModels;
using DbShell.Common;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using System.Collections.Generic;

namespace TeldaVan.Core.AppObjects
{
	public class PortableViewAppObject : TableDataAppObject
	{
		public SqlScriptProjectItem Item;
		/// <summary>
		/// Null until ShouldBeAnalysed is first read, then holds the prolog's IsView value for the
		/// life of this object.
		/// </summary>
		private bool? _shouldBeAnalysed;

		public PortableViewAppObject(SqlScriptProjectItem item)
		{
			Item = item;
		}

		public QueryResultInfo ResultInfo
		{
			get
			{
				DatabaseConnection connection = GetDatabaseConnection();
				// Null here means no connection; Columns and GetColumnsOrParams treat it as having
				// no columns.
				if (connection == null) return null;
				// Variables are replaced before the structure query, so the connection sees the
				// resolved script; each read queries again.
				return connection.GetQueryResultStructure(DatabaseConnection.ReplaceScriptVariables(Item.Content));
			}
		}

		public override string Name
		{
			get { return Item.Name; }
		}

		public override string Schema
		{
			get { return null; }
		}

		public int Columns
		{
			get
			{
				// Read once into a local so this getter queries the structure a single time; with
				// no connection the count is 0.
				var info = ResultInfo;
				if (info != null) return info.Columns.Count;
				return 0;
			}
		}

		public override TableDataViewModelBase CreateTableDataViewModel()
		{
			return new PortableViewViewModel(this, GetDatabaseConnection());
		}

		[PopupMenu("Open data", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/table_datasmall.png", Weight = MenuWeights.OpenData)]
		public void OpenDataMenu()
		{
			OpenData(null);
		}

		[PopupMenu("Open SQL", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/editsmall.png")]
		public void OpenSql()
		{
			MainWindowModel.Instance.OpenContentProjectItem(Item, new SqlViewModel());
		}

		public override void GetColumnsOrParams(List<ColumnOrParamAppObject> lst)
		{
			// Columns are added by index, so three result columns append
			// PortableViewColumnAppObject with indexes 0, 1 and 2 after any entries already in
			// lst.
			if (ResultInfo == null) return;
			for (int i = 0; i < ResultInfo.Columns.Count; i++)
			{
				lst.Add(new PortableViewColumnAppObject(this, i));
			}
		}

		public override void DefaultAction()
		{
			OpenData(null);
		}

		public override string GetCoveringObjectKey()
		{
			// Key from the fixed tag "portableView" and the item name, so it depends only on the
			// name.
			return PropertySerializer.Serialize("portableView", "name", Item.Name);
		}

		public override string Image
		{
			get { return "/Images/table_datasmall.png"; }
		}

		public override string DisplayName
		{
			get { return Item.Name; }
		}

		public override DmlfSource CreateDmlfSource(string alias)
		{
			// The raw Item.Content becomes a subquery under the caller's alias, without variable
			// replacement.
			return new DmlfSource
			{
				Alias = alias,
				SubQueryString = Item.Content,
			};
		}

		public override ITabularDataSource TabularSource
		{
			get
			{
				// A new Query is built on every read, wrapping the unreplaced script text.
				return new DbShell.Core.Query
				{
					Text = Item.Content,
				};
			}
		}

		public bool ShouldBeAnalysed
		{
			get
			{
				// Later changes to Item.Prolog do not affect the cached value.
				if (!_shouldBeAnalysed.HasValue)
				{
					_shouldBeAnalysed = Item.Prolog.IsView;
				}
				return _shouldBeAnalysed.Value;
			}
		}

		public override void GetColumnsLikeItems(string widget, ColumnsLikeGridWidgetModel model)
		{
			base.GetColumnsLikeItems(widget, model);
			// Only the "Columns" widget is changed, and after the base call, so this header
			// replaces whatever the base set.
			if (widget == "Columns")
			{
				model.Config.Info5Header = "Owner";
			}
		}
	}
}
