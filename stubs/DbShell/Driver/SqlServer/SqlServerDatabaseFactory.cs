// Stand-in for DbShell's SqlServerDatabaseFactory: the SQL Server dialect, T-SQL dumper, analyser, connections, server queries and table statistics.
using System.Data.Common;
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.SqlServer
{
	public class SqlServerDatabaseFactory : DatabaseFactoryBase, IDatabaseFactory
	{
		public static readonly SqlServerDatabaseFactory Instance = new SqlServerDatabaseFactory();

		public string[] Identifiers
		{
			get { return new[] { "sqlserver" }; }
		}

		public ISqlDialect CreateDialect()
		{
			return new SqlServerDialect(this);
		}

		public ISqlDumper CreateDumper(ISqlOutputStream stream, SqlFormatProperties props)
		{
			return new SqlServerDumper(stream, this, props);
		}

		public IDatabaseServerInterface CreateDatabaseServerInterface()
		{
			return new SqlServerDatabaseServerInterface();
		}

		public IStatisticsProvider CreateStatisticsProvider()
		{
			return new SqlServerStatisticsProvider();
		}

		public DatabaseAnalyser CreateAnalyser()
		{
			return new SqlServerAnalyser();
		}

		public DbConnection CreateConnection(string connectionString)
		{
#pragma warning disable CS0618 // the served SQL Server provider
			return new System.Data.SqlClient.SqlConnection(connectionString);
#pragma warning restore CS0618
		}
	}
}
