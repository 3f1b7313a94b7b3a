using DbShell.Driver.Common.Structure;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.GridView;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.SqlProfiler
{
	/// <summary>
	/// The stored trace history of a profiler (table TraceHistory of its SQLite file) shown as a
	/// data grid; reloaded when the trace stops or pauses, or the history is cleared.
	/// </summary>
	public class SqlProfilerTraceData : TableDataViewModelBase
	{
		SqlProfilerViewModel _profiler;

		public SqlProfilerTraceData(SqlProfilerViewModel profiler)
			: base(profiler.Connection)
		{
			_profiler = profiler;
			ConnectionModeOverride = DocumentConnectionMode.NoConnection;
			Redisplay();
		}

		public override TableInfo Structure
		{
			get { return _profiler.TraceHistoryStructure; }
		}

		public override void Redisplay()
		{
			// The history has fixed columns, so no saved column layout applies.
			Display = new TableDataDisplay(Structure, new ColumnLayoutProjectItem(null), null, DataConnection);
		}

		public override string HeaderText
		{
			get { return _profiler.HeaderText; }
		}

		public override string Image
		{
			get { return _profiler.Image; }
		}

		public override string GetShortName()
		{
			return Structure.Name;
		}
	}
}
