/*
 * Represents an SQL file on disk by its path, opening it in an SQL view on the default action or
 * from the popup and grouping favorites under SQL.
 */
#region Using directives

using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Widgets.WidgetMiners;
using DbShell.Driver.Common.AbstractDb;
using System.IO;
using TeldaVan.Core.Utility;
using TeldaVan.Core.ContentModels;

#endregion

namespace TeldaVan.Core.AppObjects
{
	public class SqlFileAppObject : AppObject
	{
		/// <summary>
		/// Set after construction; the display name, covering key and open command all read it.
		/// </summary>
		public string FileName { get; set; }

		public SqlFileAppObject()
		{
		}

		public override string Image
		{
			get { return @"/Images/sqlsmall.png"; }
		}

		public override string GetCoveringObjectKey()
		{
			return PropertySerializer.Serialize("sqlFile", new[] {"file", FileName});
		}

		[PopupMenu("Open SQL", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/sqlsmall.png")]
		public void OpenSql()
		{
			MainWindowModel.Instance.OpenContentFile<SqlViewModel>(FileName);
		}

		public override void DefaultAction()
		{
			OpenSql();
		}

		public override string DisplayName
		{
			// Shows only the file name, e.g. /scripts/init.sql gives init.sql, while the covering
			// key keeps the full path.
			get { return Path.GetFileName(FileName); }
		}

		public override string FavoriteDefaultGroupName
		{
			get
			{
				return "SQL";
			}
		}

		public override string ObjectType
		{
			get { return "SQL file"; }
		}
	}
}
