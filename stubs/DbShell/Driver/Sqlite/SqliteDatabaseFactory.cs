// Stand-in for DbShell's SqliteDatabaseFactory: the SQLite dialect, its dumper, server queries and table statistics.
// Partial: the analyser, bulk inserter, data adapter and parsing service are created in another part.
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.Sqlite
{
	public partial class SqliteDatabaseFactory : IDatabaseFactory
	{
		public static readonly SqliteDatabaseFactory Instance = new SqliteDatabaseFactory();

		public string[] Identifiers
		{
			get { return new[] { "sqlite" }; }
		}

		public SqlDialectCaps DialectCaps
		{
			get { return new SqlDialectCaps { RowId = "rowid" }; }
		}

		/// <summary>SQLite changes columns and constraints only by rebuilding the table.</summary>
		public SqlDumperCaps DumperCaps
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
	}
}
