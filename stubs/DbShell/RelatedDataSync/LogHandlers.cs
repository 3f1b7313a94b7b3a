// Stand-in for DbShell's related-data-sync log handlers: record each sync operation (rows, duration, target) in a log table.
using System.Collections.Generic;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using DbShell.RelatedDataSync.SqlModel;

namespace DbShell.RelatedDataSync
{
	public abstract class LogHandlerBase
	{
		/// <summary>Writes the logging of one operation; the affected row count is in the rows variable of the model.</summary>
		internal abstract void PutLog(DataSyncSqlModel model, ISqlDumper dmp, string operation, TargetEntitySqlModel entity);
	}

	/// <summary>Inserts one row per operation into a log table; only the columns that are named are filled.</summary>
	public class TableLogHandler : LogHandlerBase
	{
		public string TableName { get; set; }
		public string TableSchema { get; set; }
		public string OperationColumn { get; set; }
		public string TargetEntityColumn { get; set; }
		public string RowsColumn { get; set; }
		public string MessageColumn { get; set; }
		public string MessageDateColumn { get; set; }
		public string ImportDateColumn { get; set; }
		public string ProcedureColumn { get; set; }
		public string DurationColumn { get; set; }

		internal override void PutLog(DataSyncSqlModel model, ISqlDumper dmp, string operation, TargetEntitySqlModel entity)
		{
			var cols = new List<string>();
			var values = new List<string>();
			void Add(string column, string value)
			{
				if (string.IsNullOrEmpty(column))
					return;
				cols.Add(column);
				values.Add(value);
			}
			string entityName = entity.Dbsh.DisplayName;
			Add(OperationColumn, model.Format("%v", operation));
			Add(TargetEntityColumn, model.Format("%v", entityName));
			Add(RowsColumn, model.RowsVariable);
			Add(MessageColumn, model.IsSqlite ? model.Format("%v", operation + " " + entityName) : model.Format("CONCAT(%s, %v)", model.RowsVariable, " rows: " + operation + " " + entityName));
			Add(MessageDateColumn, model.CurrentDateSql);
			Add(ImportDateColumn, model.NowSql);
			Add(ProcedureColumn, model.IsSqlite ? "NULL" : "OBJECT_NAME(@@PROCID)");
			Add(DurationColumn, model.IsSqlite ? "NULL" : "DATEDIFF(ms, @syncOpStart, GETDATE())");
			if (cols.Count == 0)
				return;
			dmp.Put("^insert ^into %f (%,i) ^values (%,s);&n", new NameWithSchema(TableSchema, TableName), cols, values);
		}
	}
}
