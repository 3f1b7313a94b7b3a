/*
 * Wraps one query result held in SQLite storage for display: the constructor builds a paging model
 * over the stored rows and, for each result column, tries to map it back to its source table
 * column in the connection's structure. The remaining properties read through to that paging model
 * or expose the result's position.
 */
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Sqlite;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using TeldaVan.Core.ChangeSet;

namespace TeldaVan.Core.ContentModels
{
    public class QueryResultViewModel : ViewModelBase
    {
        public SqliteStoragePagingModel RowsModel { get; private set; }

        int _resultIndex;
        QueryResultInfo _resultInfo;

        public QueryResultViewModel(SqliteStorage fileData, int resultIndex, QueryResultInfo resultInfo, ChangeSetClientModel changeSet, DatabaseProjectItem connection)
        {
            RowsModel = new SqliteStoragePagingModel(fileData, changeSet, resultInfo, connection);
            _resultIndex = resultIndex;
            _resultInfo = resultInfo;

            // One slot per result column, by column position; a slot stays null when the
            // connection lookup returns null or no source column is found.
            RowsModel._originalColumns = new TeldaVan.Core.AppObjects.TableColumnAppObject[_resultInfo.Columns.Count];
            for (int i = 0; i < _resultInfo.Columns.Count; i++)
            {
                var conn = DatabaseConnection.GetConnection(connection);
                if (conn != null)
                {
                    var col = _resultInfo.Columns[i].FindOriginalColumn(conn.Structure, null);
                    if (col != null)
                        RowsModel._originalColumns[i] = new TeldaVan.Core.AppObjects.TableColumnAppObject(col) { Connection = connection };
                }

            }
            
        }

        public SqliteStorage FileData { get { return RowsModel.FileData; } }

        public TableInfo Structure { get { return RowsModel.Structure; } }

        public int ColumnCount { get { return Structure.ColumnCount; } }

        public int ResultIndex { get { return _resultIndex; } }
        /// <summary>
        /// One-based form of the result index, so index 0 gives 1.
        /// </summary>
        public int ResultIndex1 { get { return _resultIndex + 1; } }
    }
}
