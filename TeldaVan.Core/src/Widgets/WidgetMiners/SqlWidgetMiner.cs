/*
 * Produces SQL script text by running an ISqlGenerator over the selected application objects. The
 * text is shown either in a widget or in a new SQL window. Every object writes into one shared
 * dumper, created from the first object's connection.
 */
using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.Project;
using TeldaVan.Core.Widgets.WidgetModels;
using TeldaVan.Core.MainWindow;
using System.IO;
using TeldaVan.Core.Utility;

using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.Widgets.UserWidgets;
using System.Threading.Tasks;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
	public class SqlWidgetMiner : WidgetMinerBase
	{
		ISqlGenerator _sqlgen;
		public SqlWidgetMiner(ISqlGenerator sqlgen)
		{
			_sqlgen = sqlgen;
		}

		public override string Title
		{
			get { return _sqlgen.DisplayName; }
		}

		public override string Image
		{
			get { return "/Images/sqlsmall.png"; }
		}

		public override string GroupName
		{
			get { return "SQL scripts"; }
		}

		string GenerateSql(List<AppObject> appobjs)
		{
			// All objects append into this one writer, so the result is one combined script; an
			// empty list yields an empty string.
			StringWriter wr = new StringWriter();
			ISqlDumper dumper = null;

			foreach (var obj in appobjs)
			{
				// The dumper is created once, from the first object; later objects reuse its
				// dialect even if their own connection differs.
				if (dumper == null)
				{
					var conn = obj.GetDatabaseConnection();
					if (conn != null)
						dumper = conn.CreateDumper(wr, null);
					else
						dumper = DatabaseConnection.CreateDefaultDumper(wr, null);
				}
				obj.GenerateSqlTemplate(_sqlgen, dumper);
			}
			return wr.ToString();
		}

		public override Task<WidgetModel> LoadDataCore(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
		{
			var widget = new SqlWidgetModel(this, appobjs);
			try
			{
				// A generation failure puts the exception text into the document instead of
				// producing an error widget.
				widget.Document.Text = GenerateSql(appobjs);
			}
			catch (Exception ex)
			{
				widget.Document.Text = ex.ToString();
			}
			// Returns an already completed task, so callers such as LoadIntoContainer take their
			// synchronous branch.
			return Task.FromResult<WidgetModel>(widget);
		}

		/// <summary>
		/// Instead of a detached widget document, this opens the script directly in a new SQL
		/// window, using the global selection when no list is given.
		/// </summary>
		public override void OpenDetailDetachedCore(List<Core.AppObjects.AppObject> appObjectListOverride)
		{
			var sql = GenerateSql(appObjectListOverride??GlobalAppObjectSelection.Items);
			MainWindowModel.Instance.NewSqlWindow(sql, null, false, null, true, false);
		}

		public override bool AllowMultiple
		{
			get
			{
				return true;
			}
		}
	}
}
