/*
 * Wraps one database view as an application object, taking its metadata either directly or by
 * looking it up by name in the current database structure. Name, schema and full name are all read
 * through from that metadata. Its children are the view's non-hidden query columns, which also
 * fill the "Columns" tree node. Popup menu commands open the view's data, open an ALTER script, or
 * start the query designer, and SQL scripts come from writing the view through an ISqlDumper. It
 * also builds the view's DML source, rename action and search data from the same metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.GridView;
using TeldaVan.Core.ContentModels;
using System.Windows.Controls;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.QueryDesign;
using DbShell.Core;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.TreeModel;
using TeldaVan.Core.Widgets.WidgetModels;
using DbShell.Driver.Common.Utility;
using System.Windows;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Common;
using TeldaVan.Core.MainWindow;


namespace TeldaVan.Core.AppObjects
{
    public class ViewAppObject : TableDataAppObject
	{
		public ViewInfo View;

		
		public ViewAppObject(ViewInfo view)
		{
			this.View = view;
		}

		/// <summary>
		/// The lookup result is checked for null and an exception is thrown, so an instance built
		/// from a name never holds a null View.
		/// </summary>
		public ViewAppObject(NameWithSchema name)
		{
			View = DatabaseConnection.CurrentStructure.GetView(name);

			if (View == null)
				throw new Exception("DBSH-00115 View not defined:" + name);
		}

		
		public override string Name
	    {
		    get { return View.Name; }
	    }

		public override String Schema
		{
			get { return View.Schema; }
		}

		/// <summary>
		/// Counts every query column, hidden ones included, unlike GetColumnsOrParams; with no
		/// QueryInfo it returns 0.
		/// </summary>
		public int ColumnCount
		{
			get
			{
				if (View.QueryInfo == null)
					return 0;

				return View.QueryInfo.Columns.Count;
			}
		}


		public override TableDataViewModelBase CreateTableDataViewModel()
		{
			return new ViewViewModel(View, DatabaseConnection.GetConnection(Connection));
		}


		[PopupMenu("Open data", MultiMode = MultipleMode.Sequencable,ImageName = "/Images/table_datasmall.png",
			Weight = MenuWeights.OpenData, GroupName = "1",IsDefault = true)]
		public void OpenDataMenu()
		{
			OpenData();
		}

		public override void GetColumnsOrParams(List<ColumnOrParamAppObject> lst)
		{
			if (View.QueryInfo == null)
				return;

			// Each column item gets its position i, not the column itself; for columns A, hidden
			// B, C the items get indexes 0 and 2.
			for (var i = 0; i < View.QueryInfo.Columns.Count; i++)
				if (!View.QueryInfo.Columns[i].IsHidden)
					lst.Add(new ViewColumnAppObject(this, i));
		}

		public override void GetPredefinedSqlTemplates(HashSet<string> templates)
		{
			// Base templates are added first; the HashSet ignores a name the base already added.
			base.GetPredefinedSqlTemplates(templates);

			templates.Add("CREATE");
			templates.Add("DROP");
			templates.Add("ALTER");
			templates.Add("RENAME");
			templates.Add("CHANGE SCHEMA");
					
		}

		public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
		{
			// Each branch writes one statement and closes it with EndCommand; a template name not
			// listed here writes nothing.
			switch (template)
			{
				case "CREATE":
					dmp.CreateView(View);
					dmp.EndCommand();
					break;
				case "DROP":
					dmp.DropView(View, true);
					dmp.EndCommand();
					break;
				case "ALTER":
					dmp.AlterView(View);
					dmp.EndCommand();
					break;
				case "RENAME":
					// The view's current name is passed as the target name, so the script is
					// written with unchanged values; CHANGE SCHEMA does the same with the schema.
					dmp.RenameView(View, View.Name);
					dmp.EndCommand();
					break;
				case "CHANGE SCHEMA":
					dmp.ChangeViewSchema(View, View.Schema);
					dmp.EndCommand();
					break;
			}
			
		}

		public override String GetDefaultPredefinedSqlTemplate()
		{
			return "CREATE";
		}

		[PopupMenu("Alter view", MultiMode = MultipleMode.Sequencable,ImageName = "/Images/editsmall.png",
			Weight = MenuWeights.Edit1, GroupName = "1")]
		public void ChangeDefinition()
		{
			OpenGeneratedSqlTemplate("ALTER");
		}

		[PopupMenu("Design query", ImageName = "/Images/querydesign_small.png", MultiMode = MultipleMode.NativeMulti,
			RequiredFeature = "query_designer")]
		public async void DesignQuery(object[] objs)
		{
			// Awaiting the switch makes the designer open only after this object's connection is
			// current; only ViewAppObject entries of objs are added as tables.
			await DatabaseConnection.Switch(Connection);

			var vm = new QueryDesignViewModel();
			vm.CurrentSubquery.AddTables(objs.OfType<ViewAppObject>(), null);
			MainWindowModel.Instance.NewQueryDesignerWindow(vm);
		}


        public override bool QuickSearchTest(String text, bool allowContent =true)
        {
            // The view's CREATE SQL is passed as content text, and allowContent is passed through
            // with it.
            return QuickSearchTest(text, new FilterableObjectData { Name = Name, Schema = Schema ,AllowContent= allowContent , ContentText = View.CreateSql});
        }

		public override void DefaultAction()
		{
			OpenData();
		}

		public override String GetCoveringObjectKey()
		{
			// The key is built from name and schema only, so two objects for the same view give
			// equal keys.
			return PropertySerializer.Serialize("view", "name", View.Name, "schema", View.Schema);
		}

		public override String Image
		{
			get { return "/Images/viewsmall.png"; }
		}

		
		public override String DisplayName
		{
			// Appending an empty string turns a null FullName into an empty string.
			get { return View.FullName + ""; }
		}

	 
	    public override DmlfSource CreateDmlfSource(string alias)
	    {
	        var source = new DmlfSource
	        {
	            Alias = alias,
	            TableOrView = View.FullName
	        };

	        return source;
	    }

		public override ITabularDataSource TabularSource
		{
	        get
	        {
                // A new View object is built on every read from the current Schema, Name and
                // LinkedInfo.
                var result = new View();

                result.Schema = Schema;
                result.Name = Name;
                result.LinkedInfo = LinkedInfo;

	            return result;
	        }
		}

        public override string FavoriteDefaultGroupName { get { return "Views"; } }

	    public override DatabaseObjectInfo DatabaseObject
        {
            get { return View; }
        }

        public override string GetRenameSource()
        {
            return View.Name;
        }

	    public override void DoRename(string newName)
	    {
            // The new name is captured by the callback, which writes the rename statement when
            // RenameDatabaseObject runs it.
            RenameDatabaseObject(delegate(ISqlDumper dmp) { dmp.RenameView(View, newName); });
	    }


		public override void GetNestedCollections(List<TreeCollection> collections)
		{
			base.GetNestedCollections(collections);
			// The Columns node gets GetColumnsOrParams as its item source, so it lists the same
			// non-hidden columns.
			collections.Add(new TreeCollection("Columns", "/Images/columnsmall.png", GetColumnsOrParams));
		}

	    public override String TreeIdentifier => View.FullName + "";

        public override void GetColumnsLikeItems(String widget, ColumnsLikeGridWidgetModel model)
		{
			base.GetColumnsLikeItems(widget, model);

			// Only the "Columns" widget gets the extra header; other widgets keep what the base
			// set.
			if (widget == "Columns")
			{
				model.Config.Info4Header = "Owner";
			}
		}
	}
}
