// Stand-in for DbShell's SqliteDatabaseFactory (driver part): analyser, bulk inserter, data adapter and parsing service of SQLite.
using System.Data.Common;
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.Sqlite
{
	public partial class SqliteDatabaseFactory
	{
		public DatabaseAnalyser CreateAnalyser()
		{
			return new SqliteAnalyser();
		}

		public IBulkInserter CreateBulkInserter()
		{
			return new BulkInserter();
		}

		public IDialectDataAdapter CreateDataAdapter()
		{
			return new DialectDataAdapter();
		}

		public ISqlParsingService CreateParsingService()
		{
			return new SqlParsingService();
		}

		public DbConnection CreateConnection(string connectionString)
		{
			return new System.Data.SQLite.SQLiteConnection(connectionString);
		}
	}
}
