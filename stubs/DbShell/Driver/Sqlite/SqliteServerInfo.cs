// Stand-in for DbShell's SQLite server interface and statistics provider: library version, attached databases and table row counts.
using System;
using System.Collections.Generic;
using System.Data.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Statistics;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Sqlite
{
	public class SqliteDatabaseServerInterface : IDatabaseServerInterface
	{
		public DbConnection Connection { get; set; }

		public DatabaseServerVersion GetVersion()
		{
			using (var cmd = Connection.CreateCommand())
			{
				cmd.CommandText = "SELECT sqlite_version()";
				string text = Convert.ToString(cmd.ExecuteScalar());
				Version.TryParse(text, out var version);
				return new DatabaseServerVersion { Version = version, VersionText = "SQLite " + text };
			}
		}

		/// <summary>Names of the databases attached to the connection ("main", "temp", ...).</summary>
		public List<string> GetDatabaseList()
		{
			return Connection.QueryStrings("SELECT name FROM pragma_database_list ORDER BY seq");
		}
	}

	public class SqliteStatisticsProvider : IStatisticsProvider
	{
		/// <summary>Counts the rows of every table (keys have no schema).</summary>
		public TableSizes GetTableSizes(DbConnection conn, LinkedDatabaseInfo linkedInfo)
		{
			var res = new TableSizes();
			foreach (var name in conn.QueryStrings("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'"))
			{
				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = "SELECT COUNT(*) FROM \"" + name.Replace("\"", "\"\"") + "\"";
					res.RowCount[new NameWithSchema(null, name)] = (int)Math.Min(Convert.ToInt64(cmd.ExecuteScalar()), Int32.MaxValue);
				}
			}
			return res;
		}
	}
}
