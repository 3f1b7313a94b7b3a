// Stand-in for DbShell's bulk inserter: copies a reader's rows into a table with one parameterized INSERT, all in one transaction.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.AbstractDb
{
	/// <summary>Copies the rows of a reader into an existing table.</summary>
	public interface IBulkInserter
	{
		DbConnection Connection { get; set; }
		TableInfo DestinationTable { get; set; }
		IDatabaseFactory Factory { get; set; }
		void Run(ICdlReader reader);
	}

	public class BulkInserter : IBulkInserter
	{
		public DbConnection Connection { get; set; }
		public TableInfo DestinationTable { get; set; }
		public IDatabaseFactory Factory { get; set; }

		/// <summary>Columns are matched by name; when no name matches, by position.</summary>
		public void Run(ICdlReader reader)
		{
			var dialect = Factory.CreateDialect();
			var targets = DestinationTable.Columns.Where(x => x.ComputedExpression == null).ToList();
			var map = new List<KeyValuePair<ColumnInfo, int>>();
			var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
			foreach (var col in targets)
			{
				int index = names.FindIndex(x => String.Equals(x, col.Name, StringComparison.OrdinalIgnoreCase));
				if (index >= 0) map.Add(new KeyValuePair<ColumnInfo, int>(col, index));
			}
			if (map.Count == 0)
			{
				for (int i = 0; i < Math.Min(targets.Count, reader.FieldCount); i++) map.Add(new KeyValuePair<ColumnInfo, int>(targets[i], i));
			}
			if (map.Count == 0) return;

			string table = (DestinationTable.Schema != null ? dialect.QuoteIdentifier(DestinationTable.Schema) + "." : "") + dialect.QuoteIdentifier(DestinationTable.Name);
			using (var tran = Connection.BeginTransaction())
			using (var cmd = Connection.CreateCommand())
			{
				cmd.Transaction = tran;
				cmd.CommandText = "INSERT INTO " + table + " (" + String.Join(", ", map.Select(x => dialect.QuoteIdentifier(x.Key.Name))) + ") VALUES ("
					+ String.Join(", ", map.Select((x, i) => "@p" + i)) + ")";
				var pars = map.Select((x, i) =>
				{
					var par = cmd.CreateParameter();
					par.ParameterName = "@p" + i;
					cmd.Parameters.Add(par);
					return par;
				}).ToList();
				while (reader.Read())
				{
					for (int i = 0; i < map.Count; i++)
					{
						pars[i].Value = reader.IsDBNull(map[i].Value) ? DBNull.Value : (reader.GetValue(map[i].Value) ?? DBNull.Value);
					}
					cmd.ExecuteNonQuery();
				}
				tran.Commit();
			}
		}
	}
}
