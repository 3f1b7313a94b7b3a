// Stand-in for DbShell's SqliteDatabaseFactory: the SQLite dialect, its dumper, analyser, connections, server queries and table statistics.
using System.Data.Common;
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.Sqlite
{
	public class SqliteDatabaseFactory : DatabaseFactoryBase, IDatabaseFactory
	{
		public static readonly SqliteDatabaseFactory Instance = new SqliteDatabaseFactory();

		public string[] Identifiers
		{
			get { return new[] { "sqlite" }; }
		}

		public override SqlDialectCaps DialectCaps
		{
			get { return new SqlDialectCaps { RowId = "rowid" }; }
		}

		/// <summary>SQLite changes columns and constraints only by rebuilding the table.</summary>
		public override SqlDumperCaps DumperCaps
		{
			get
			{
				return new SqlDumperCaps
				{
					DropColumn = false,
					ChangeColumn = false,
					ChangeTableSchema = false,
					AddConstraint = false,
					DropConstraint = false,
					RenameConstraint = false,
					RenameIndex = false,
					RenameSqlObject = false,
					ChangeSqlObjectSchema = false,
					AllowIdentityInsert = false,
				};
			}
		}

		public ISqlDialect CreateDialect()
		{
			return new SqliteDialect(this);
		}

		public ISqlDumper CreateDumper(ISqlOutputStream stream, SqlFormatProperties props)
		{
			return new SqliteDumper(stream, this, props);
		}

		public IDatabaseServerInterface CreateDatabaseServerInterface()
		{
			return new SqliteDatabaseServerInterface();
		}

		public IStatisticsProvider CreateStatisticsProvider()
		{
			return new SqliteStatisticsProvider();
		}

		public DatabaseAnalyser CreateAnalyser()
		{
			return new SqliteAnalyser();
		}

		public DbConnection CreateConnection(string connectionString)
		{
			return new System.Data.SQLite.SQLiteConnection(connectionString);
		}
	}
}
