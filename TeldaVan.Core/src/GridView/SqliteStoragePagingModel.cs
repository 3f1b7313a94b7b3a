/*
 * Shows a SqliteStorage as a grid view titled "Query" that reports no connection and turns off SQL
 * filtering. Columns come from the supplied result info when present, else from the storage's
 * table structure.
 */
using DbShell.Driver.Sqlite;
using TeldaVan.Core.ChangeSet;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.GridView
{
	public class SqliteStoragePagingModel : TableDataViewModelBase
	{
		private QueryResultInfo _resultInfo;

		public SqliteStoragePagingModel(SqliteStorage fileData, ChangeSetClientModel changeSet = null, QueryResultInfo resultInfo = null, DatabaseProjectItem connection = null) : base(null)
		{
			_fileData = fileData;
			_resultInfo = resultInfo;
			CellDataConnectionOverride = connection;
			ChangeSetClient = changeSet;
			// Runs after the assignments because Redisplay reads _resultInfo and FileData to
			// choose the layout.
			Redisplay();
		}

		public override string HeaderText
		{
			get { return "Query"; }
		}

		public override TableInfo Structure
		{
			// Comes from the storage even when the display was built from result info.
			get { return _fileData.Structure; }
		}

		public SqliteStorage FileData
		{
			get { return _fileData; }
		}


		public override void Redisplay()
		{
			if (_resultInfo != null)
			{
				Display = new TableDataDisplay(_resultInfo);
			}
			else
			{
				Display = new TableDataDisplay(FileData.Structure, false);
			}
		}

		public override string GetShortName()
		{
			return "Query";
		}

		public override TeldaVan.Core.ContentModels.DocumentConnectionMode ConnectionMode
		{
			get { return TeldaVan.Core.ContentModels.DocumentConnectionMode.NoConnection; }
		}

		public override bool SqlFilterEnabled
		{
			get { return false; }
		}
	}
}
