// Stand-in for DbShell's ADO.NET extension methods: executing SQL on a connection and reading a result's shape.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.Utility
{
	public static class DbExtension
	{
		/// <summary>Reads the rest of the reader's current result into a new table.</summary>
		public static DataTable ToDataTable(this IDataReader reader)
		{
			var table = new DataTable();
			table.Load(reader);
			return table;
		}

		/// <summary>Runs the SQL on the open connection; returns the number of rows affected.</summary>
		public static int ExecuteNonQuery(this DbConnection conn, string sql)
		{
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				return cmd.ExecuteNonQuery();
			}
		}

		/// <summary>The first column of each row of the query's result, as text.</summary>
		public static List<string> QueryStrings(this DbConnection conn, string sql)
		{
			var res = new List<string>();
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						res.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
					}
				}
			}
			return res;
		}

		/// <summary>ExecuteNonQuery that skips an empty (whitespace only) batch instead of failing.</summary>
		public static int ExecuteNonQueryEx(this DbCommand cmd)
		{
			if (String.IsNullOrWhiteSpace(cmd.CommandText))
				return 0;
			return cmd.ExecuteNonQuery();
		}

		/// <summary>The columns of the reader's current result (hidden key columns left out), from its schema table.</summary>
		public static QueryResultInfo GetQueryResultInfo(this DbDataReader reader)
		{
			var res = new QueryResultInfo();
			var schema = reader.GetSchemaTable();
			if (schema == null)
				return res;
			int index = 0;
			foreach (DataRow row in schema.Rows)
			{
				if (Get<bool>(row, "IsHidden"))
					continue;
				int size = Get<int>(row, "ColumnSize");
				res.Columns.Add(new QueryResultColumnInfo
				{
					Name = Get<string>(row, "ColumnName"),
					DataType = Get<string>(row, "DataTypeName") ?? (index < reader.FieldCount ? reader.GetDataTypeName(index) : null),
					Length = size == Int32.MaxValue ? -1 : size,
					NotNull = row.Table.Columns.Contains("AllowDBNull") && !Get<bool>(row, "AllowDBNull"),
					IsKey = Get<bool>(row, "IsKey"),
					AutoIncrement = Get<bool>(row, "IsAutoIncrement"),
					BaseSchemaName = Get<string>(row, "BaseSchemaName"),
					BaseTableName = Get<string>(row, "BaseTableName"),
					BaseColumnName = Get<string>(row, "BaseColumnName"),
				});
				index++;
			}
			return res;
		}

		static T Get<T>(DataRow row, string column)
		{
			if (!row.Table.Columns.Contains(column) || row[column] is DBNull)
				return default(T);
			var value = row[column];
			if (value is T typed)
				return typed;
			return (T)Convert.ChangeType(value, typeof(T));
		}
	}
}
