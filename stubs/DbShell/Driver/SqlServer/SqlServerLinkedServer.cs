// Stand-in for DbShell's SqlServerLinkedServer: the linked servers defined on a SQL Server and the databases (catalogs) each one offers.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.SqlServer
{
	public class SqlServerLinkedServer
	{
		public string Name { get; private set; }

		public static List<SqlServerLinkedServer> GetLinkedServers(DbConnection conn)
		{
			return conn.QueryStrings("SELECT name FROM sys.servers WHERE is_linked = 1 ORDER BY name").Select(x => new SqlServerLinkedServer { Name = x }).ToList();
		}

		public List<string> GetDatabases(DbConnection conn)
		{
			var res = new List<string>();
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "sp_catalogs";
				cmd.CommandType = CommandType.StoredProcedure;
				var par = cmd.CreateParameter();
				par.ParameterName = "@server_name";
				par.Value = Name;
				cmd.Parameters.Add(par);
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						res.Add(Convert.ToString(reader.GetValue(0)));
					}
				}
			}
			return res;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
