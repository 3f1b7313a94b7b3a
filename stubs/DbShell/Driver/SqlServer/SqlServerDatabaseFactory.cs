// Stand-in for DbShell's SqlServerDatabaseFactory: the SQL Server dialect, T-SQL dumper, server queries and table statistics.
// Partial: the analyser, bulk inserter, data adapter and parsing service are created in another part.
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.SqlServer
{
	public partial class SqlServerDatabaseFactory : IDatabaseFactory
	{
		public static readonly SqlServerDatabaseFactory Instance = new SqlServerDatabaseFactory();

		public string[] Identifiers
		{
			get { return new[] { "sqlserver" }; }
		}

		public SqlDialectCaps DialectCaps
		{
			get { return new SqlDialectCaps(); }
		}

		public SqlDumperCaps DumperCaps
		{
			get { return new SqlDumperCaps(); }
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
	}
}
