// Stand-in for DbShell's SqlServerDatabaseFactory (driver part): analyser, bulk inserter, data adapter and parsing service of SQL Server.
using System.Data.Common;
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.SqlServer
{
	public partial class SqlServerDatabaseFactory
	{
		public DatabaseAnalyser CreateAnalyser()
		{
			return new SqlServerAnalyser();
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
#pragma warning disable CS0618 // the served SQL Server provider
			return new System.Data.SqlClient.SqlConnection(connectionString);
#pragma warning restore CS0618
		}
	}
}
