using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.SqlProfiler
{
	/// <summary>
	/// A SQL profiler in the project: the item's file is the profiler's SQLite database (trace
	/// history and settings), so it has no properties file to save or load.
	/// </summary>
	public class SqlProfilerProjectItem : ProjectItemBase
	{
		/// <summary>
		/// The database or server the profiler was opened for; names the new file.
		/// </summary>
		public string NameComponent;

		public SqlProfilerProjectItem(DatabaseProject project)
			: base(project)
		{
		}

		public override object[] GetNameComponents()
		{
			if (NameComponent != null)
				return new object[] { NameComponent };
			return base.GetNameComponents();
		}

		public override string Extension => "profiler";

		public override void Save()
		{
		}

		public override void Load()
		{
		}

		public override AppObject CreateAppObject()
		{
			return new SqlProfilerAppObject(this);
		}
	}
}
