// Stand-in for DbShell's sync commands: execute the sync model of the context on a connection (Run) or store it as a stored procedure (CreateProcedure).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DbShell.Common;
using DbShell.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.RelatedDataSync.SqlModel;

namespace DbShell.RelatedDataSync
{
	public abstract class DataSyncScriptable : RunnableBase
	{
		/// <summary>Provider string of the database the sync runs on; null = the default connection of the context.</summary>
		public string Connection { get; set; }
		/// <summary>Text embedded as an editor-info comment (the sync's own definition, to be edited again).</summary>
		public string EditorInfo { get; set; }
		public bool UseTransaction { get; set; }

		internal static SyncModel GetSyncModel(IShellContext context)
		{
			var res = context.GetVariable(SyncModel.ContextVariable) as SyncModel;
			if (res == null)
				throw new Exception("DBSH-00000 No SyncModel command precedes the data sync command");
			return res;
		}

		/// <summary>The SQL script of this command for the sync model of the context (SyncModel must have run in it).</summary>
		public string GenerateSql(IDatabaseFactory factory, IShellContext context)
		{
			var sync = GetSyncModel(context);
			string connection = context.GetDefaultConnection();
			var model = new DataSyncSqlModel(sync, context, false, connection);
			var sw = new StringWriter();
			var dmp = factory.CreateDumper(new SqlOutputStream(factory.CreateDialect(), sw, null), new SqlFormatProperties());
			GenerateSql(dmp, sync, model);
			return sw.ToString();
		}

		/// <summary>Writes the commands (each ended by EndCommand).</summary>
		protected abstract void GenerateSql(ISqlDumper dmp, SyncModel sync, DataSyncSqlModel model);

		/// <summary>The sync body with the prolog/epilog and, when UseTransaction, a transaction rolled back on error.</summary>
		protected void PutBody(ISqlDumper dmp, SyncModel sync, DataSyncSqlModel model)
		{
			PutRaw(dmp, sync.SqlPrologBeforeBeginTransaction);
			if (UseTransaction)
				dmp.Put("^begin ^try&n^begin ^transaction;&n");
			PutRaw(dmp, sync.SqlPrologAfterBeginTransaction);
			model.GenerateSql(dmp);
			PutRaw(dmp, sync.SqlEpilogBeforeCommitTransaction);
			if (UseTransaction)
				dmp.Put("^commit ^transaction;&n^end ^try&n^begin ^catch&n^if @@TRANCOUNT > 0 ^rollback ^transaction;&n^throw;&n^end ^catch;&n");
			PutRaw(dmp, sync.SqlEpilogAfterCommitTransaction);
		}

		static void PutRaw(ISqlDumper dmp, string sql)
		{
			if (String.IsNullOrWhiteSpace(sql))
				return;
			dmp.WriteRaw(sql.TrimEnd());
			dmp.Put("&n");
		}

		protected void PutEditorInfo(ISqlDumper dmp)
		{
			if (!String.IsNullOrEmpty(EditorInfo))
				dmp.WriteRaw(SqlEditorInfoTool.WrapEditorInfo(EditorInfo));
		}

		protected override void DoRun(IShellContext context)
		{
			string connection = Connection != null ? context.Replace(Connection) : context.GetDefaultConnection();
			var child = context.CreateChildContext();
			child.SetDefaultConnection(connection);
			var factory = ProviderTool.GetFactory(connection);
			string sql = GenerateSql(factory, child);
			using (var conn = ProviderTool.Connect(connection))
			{
				foreach (var batch in GoSplitter.GoSplit(sql))
				{
					if (String.IsNullOrWhiteSpace(batch.Data))
						continue;
					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = batch.Data;
						cmd.CommandTimeout = 0;
						cmd.ExecuteNonQuery();
					}
				}
			}
			context.OutputMessage("Data synchronization finished");
		}
	}

	/// <summary>Runs the sync once; parameters become variables (given values, else their defaults).</summary>
	public class Run : DataSyncScriptable
	{
		public List<ParameterValue> Parameters { get; set; } = new List<ParameterValue>();

		protected override void GenerateSql(ISqlDumper dmp, SyncModel sync, DataSyncSqlModel model)
		{
			PutEditorInfo(dmp);
			foreach (var p in sync.Parameters)
			{
				var value = Parameters.FirstOrDefault(x => x.Name == p.Name || "@" + x.Name == p.VariableName)?.Value ?? p.DefaultValue;
				dmp.Put("^declare %s %s", p.VariableName, p.DataType);
				if (!String.IsNullOrEmpty(value))
					dmp.Put(" = %s", value);
				dmp.Put(";&n");
			}
			PutBody(dmp, sync, model);
			dmp.EndCommand();
		}
	}

	/// <summary>Creates (or replaces) a stored procedure that performs the sync; parameters become procedure arguments.</summary>
	public class CreateProcedure : DataSyncScriptable
	{
		public string ProcName { get; set; }
		public string ProcSchema { get; set; }
		public bool OverwriteExisting { get; set; }

		protected override void GenerateSql(ISqlDumper dmp, SyncModel sync, DataSyncSqlModel model)
		{
			var name = new NameWithSchema(ProcSchema, ProcName);
			if (OverwriteExisting)
			{
				dmp.Put("^if OBJECT_ID(%v) ^is ^not ^null ^drop ^procedure %f", SqlDumper.Format(dmp.Factory, "%f", name), name);
				dmp.EndCommand();
			}
			dmp.Put("^create ^procedure %f", name);
			for (int i = 0; i < sync.Parameters.Count; i++)
			{
				var p = sync.Parameters[i];
				dmp.Put("%s&n  %s %s", i == 0 ? "" : ",", p.VariableName, p.DataType);
				if (!String.IsNullOrEmpty(p.DefaultValue))
					dmp.Put(" = %s", p.DefaultValue);
			}
			dmp.Put("&n^as&n^begin&n");
			PutEditorInfo(dmp);
			dmp.Put("^set ^nocount ^on;&n");
			PutBody(dmp, sync, model);
			dmp.Put("^end");
			dmp.EndCommand();
		}
	}
}
