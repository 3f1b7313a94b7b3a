// Stand-in for DbShell's SQL Server server interface and statistics provider: version, database list and table row counts via ADO.NET.
using System;
using System.Collections.Generic;
using System.Data.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Statistics;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.SqlServer
{
	public class SqlServerDatabaseServerInterface : IDatabaseServerInterface
	{
		public DbConnection Connection { get; set; }

		public DatabaseServerVersion GetVersion()
		{
			using (var cmd = Connection.CreateCommand())
			{
				cmd.CommandText = "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), @@VERSION";
				using (var reader = cmd.ExecuteReader())
				{
					reader.Read();
					Version.TryParse(reader.GetString(0), out var version);
					return new DatabaseServerVersion { Version = version, VersionText = reader.GetString(1) };
				}
			}
		}

		public List<string> GetDatabaseList()
		{
			return Connection.QueryStrings("SELECT name FROM sys.databases ORDER BY name");
		}
	}

	public class SqlServerStatisticsProvider : IStatisticsProvider
	{
		public TableSizes GetTableSizes(DbConnection conn, LinkedDatabaseInfo linkedInfo)
		{
			string prefix = linkedInfo == null ? "" : SqlServerAnalyser.CatalogPrefix(linkedInfo.LinkedServerName, linkedInfo.IsLinkedServer ? linkedInfo.LinkedDatabaseName : linkedInfo.ExplicitDatabaseName);
			var res = new TableSizes();
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = String.Format("SELECT s.name, t.name, SUM(p.rows) FROM {0}sys.tables t JOIN {0}sys.schemas s ON s.schema_id = t.schema_id " +
					"JOIN {0}sys.partitions p ON p.object_id = t.object_id AND p.index_id IN (0, 1) GROUP BY s.name, t.name", prefix);
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						res.RowCount[new NameWithSchema(reader.GetString(0), reader.GetString(1))] = (int)Math.Min(Convert.ToInt64(reader.GetValue(2)), Int32.MaxValue);
					}
				}
			}
			return res;
		}
	}
}
