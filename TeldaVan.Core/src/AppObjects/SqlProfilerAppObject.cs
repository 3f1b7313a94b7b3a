#region Using directives

using System.IO;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.SqlProfiler;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;

#endregion

namespace TeldaVan.Core.AppObjects
{
	/// <summary>
	/// Tree item for a saved SQL profiler trace (a SQLite file in the project folder); its default
	/// action opens the profiler document.
	/// </summary>
	public class SqlProfilerAppObject : AppObject
	{
		public SqlProfilerProjectItem Item { get; private set; }

		public SqlProfilerAppObject(SqlProfilerProjectItem item)
		{
			Item = item;
		}

		public override string DisplayName
		{
			get { return Item.Name; }
		}

		public override string Image
		{
			get { return "/Images/profiler_small.png"; }
		}

		public override string ObjectType
		{
			get { return "SQL Profiler"; }
		}

		public override bool QuickSearchTest(string text, bool allowContent = true)
		{
			return QuickSearchTest(text, Item.Name);
		}

		[PopupMenu("Open SQL profiler", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/profiler_small.png")]
		public void OpenProfiler()
		{
			var model = new SqlProfilerViewModel(Item);
			// An open document of the same item is activated instead of opening a second one.
			if (MainWindowModel.Instance.ReuseContent(model) == null)
				MainWindowModel.Instance.OpenDocumentModel(model);
		}

		public override void DefaultAction()
		{
			OpenProfiler();
		}

		public override string FavoriteDefaultGroupName
		{
			get { return "SQL Profiler"; }
		}

		public override string GetCoveringObjectKey()
		{
			return PropertySerializer.Serialize("sql_profiler", "name", Item.Name);
		}

		public override AppObjectDeletionMode DeletionMode
		{
			get { return AppObjectDeletionMode.DeleteLocalObject; }
		}

		/// <summary>
		/// Removes the item and deletes its trace file.
		/// </summary>
		public override void DeleteLocalObject()
		{
			DatabaseProject.Instance.RemoveProjectItem(Item);
			MainWindowModel.Instance.ReloadProjectItemLists<SqlProfilerProjectItem>();
		}

		public override string GetRenameSource()
		{
			return Path.GetFileNameWithoutExtension(Item.Name);
		}

		public override void DoRename(string newName)
		{
			if (ContentBasedAppObject.RenameProjectItem(Item, newName))
				MainWindowModel.Instance.ReloadProjectItemLists<SqlProfilerProjectItem>();
		}
	}
}
