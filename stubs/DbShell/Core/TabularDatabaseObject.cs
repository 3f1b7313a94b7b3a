// Stand-in for DbShell's database row source base: reads the rows and row format of a table, view or query over a connection.
using System;
using System.Data;
using System.Data.Common;
using DbShell.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	public abstract class TabularDatabaseObject : ITabularDataSource
	{
		/// <summary>Provider string; null = the context's default connection.</summary>
		public string Connection { get; set; }

		/// <summary>Linked server or other database the object lives in.</summary>
		public LinkedDatabaseInfo LinkedInfo { get; set; }

		/// <summary>The SELECT giving the rows.</summary>
		protected abstract string GetSelect(ISqlDialect dialect, IShellContext context);

		public TableInfo GetRowFormat(IShellContext context)
		{
			var provider = ConnectionProvider.Resolve(context, Connection);
			using (var conn = provider.Connect())
			{
				return ReadRowFormat(conn, provider.Factory, GetSelect(provider.Factory.CreateDialect(), context));
			}
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			var provider = ConnectionProvider.Resolve(context, Connection);
			var conn = provider.Connect();
			try
			{
				var cmd = conn.CreateCommand();
				cmd.CommandText = GetSelect(provider.Factory.CreateDialect(), context);
				cmd.CommandTimeout = 0;
				// the connection closes with the reader
				return provider.Factory.CreateDataAdapter().AdaptReader(cmd.ExecuteReader(CommandBehavior.CloseConnection), false);
			}
			catch
			{
				conn.Dispose();
				throw;
			}
		}

		/// <summary>Columns (with key and decimal precision) of a SELECT, read without fetching rows.</summary>
		internal static TableInfo ReadRowFormat(DbConnection conn, IDatabaseFactory factory, string select)
		{
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = select;
				using (var reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
				{
					var schema = reader.GetSchemaTable();
					TableInfo res;
					using (var adapted = factory.CreateDataAdapter().AdaptReader(reader, true))
					{
						res = adapted.Structure ?? new TableInfo(null);
					}
					if (schema == null || !schema.Columns.Contains("NumericPrecision"))
						return res;
					foreach (DataRow row in schema.Rows)
					{
						var col = res.FindColumn(row["ColumnName"] as string ?? "");
						string type = (col?.DataType ?? "").ToLowerInvariant();
						if (col != null && (type == "decimal" || type == "numeric") && !(row["NumericPrecision"] is DBNull))
						{
							col.Precision = Convert.ToInt32(row["NumericPrecision"]);
							col.Scale = row["NumericScale"] is DBNull ? 0 : Convert.ToInt32(row["NumericScale"]);
						}
					}
					return res;
				}
			}
		}

		/// <summary>Appends the reader's rows to an existing table (emptied first when cleanTarget), keeping identity values the reader gives.</summary>
		internal static void InsertRows(DbConnection conn, IDatabaseFactory factory, TableInfo table, ICdlReader reader, bool cleanTarget)
		{
			var dmp = factory.CreateDumper(new ConnectionSqlOutputStream(conn, null, factory.CreateDialect()), new SqlFormatProperties());
			if (cleanTarget)
			{
				dmp.TruncateTable(table.FullName);
				dmp.EndCommand();
			}
			bool identity = factory.DumperCaps.AllowIdentityInsert && table.Columns.Exists(c => c.AutoIncrement && reader.GetOrdinal(c.Name) >= 0);
			if (identity)
				dmp.AllowIdentityInsert(table.FullName, true);
			var inserter = factory.CreateBulkInserter();
			inserter.Connection = conn;
			inserter.DestinationTable = table;
			inserter.Factory = factory;
			inserter.Run(reader);
			if (identity)
				dmp.AllowIdentityInsert(table.FullName, false);
		}

		/// <summary>Quoted name, with linked server and database when given (server.db.schema.name).</summary>
		internal static string FormatName(ISqlDialect dialect, LinkedDatabaseInfo linked, string schema, string name)
		{
			Func<string, string> q = x => x != null ? dialect.QuoteIdentifier(x) : "";
			string db = linked?.LinkedDatabaseName ?? linked?.ExplicitDatabaseName;
			if (linked != null && linked.IsLinkedServer)
				return q(linked.LinkedServerName) + "." + q(db) + "." + q(schema) + "." + q(name);
			if (db != null)
				return q(db) + "." + q(schema) + "." + q(name);
			return (schema != null ? q(schema) + "." : "") + q(name);
		}
	}
}
