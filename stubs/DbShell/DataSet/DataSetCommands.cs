// Stand-in for DbShell's data duplicator commands: DataSet starts a data set in the context, LoadTable fills it, Lookup and
// ConditionalInsert set how tables are written, Prepare reads the target's keys, Import and WriteSql write the rows.
using System;
using System.Data.Common;
using System.IO;
using DbShell.Common;
using DbShell.Core.Utility;
using DbShell.DataSet.DataSetModels;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Structure;
using DbShell.RelatedDataSync;

namespace DbShell.DataSet
{
	/// <summary>Starts a new data set; the following data-set commands of the script work on it.</summary>
	public class DataSet : RunnableBase
	{
		internal const string ContextVariable = "__DataSet.DataSetModel";

		public bool KeepUndefinedReferences { get; set; }

		internal static DataSetModel GetModel(IShellContext context)
		{
			var res = context.GetVariable(ContextVariable) as DataSetModel;
			if (res == null)
				throw new Exception("DBSH-00000 No DataSet command precedes the data set command");
			return res;
		}

		protected override void DoRun(IShellContext context)
		{
			context.SetVariable(ContextVariable, new DataSetModel(null, null) { KeepUndefinedReferences = KeepUndefinedReferences });
		}
	}

	/// <summary>Loads all rows of Source into the data set as table Table.</summary>
	public class LoadTable : RunnableBase
	{
		public string Table { get; set; }
		public ITabularDataSource Source { get; set; }

		protected override void DoRun(IShellContext context)
		{
			var model = DataSet.GetModel(context);
			var format = Source.GetRowFormat(context);
			var cls = model.GetClass(NameWithSchema.Parse(context.Replace(Table)), format);
			int count = 0;
			using (var reader = Source.CreateReader(context))
			{
				while (reader.Read())
				{
					var row = new object[reader.FieldCount];
					for (int i = 0; i < row.Length; i++)
						row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
					if (cls.AddRow(row))
						count++;
				}
			}
			context.OutputMessage($"Loaded {count} rows of {cls.TableName}");
		}
	}

	/// <summary>Rows of Table are not inserted; references to them go to the target row with the same value of Column.</summary>
	public class Lookup : RunnableBase
	{
		public string Table { get; set; }
		public string Column { get; set; }

		protected override void DoRun(IShellContext context)
		{
			var cls = DataSet.GetModel(context).GetClass(NameWithSchema.Parse(context.Replace(Table)));
			cls.Mode = DataSetClassMode.Lookup;
			cls.LookupColumn = Column;
		}
	}

	/// <summary>A row of Table is inserted only when the target has no row with the same value of Column.</summary>
	public class ConditionalInsert : RunnableBase
	{
		public string Table { get; set; }
		public string Column { get; set; }

		protected override void DoRun(IShellContext context)
		{
			var cls = DataSet.GetModel(context).GetClass(NameWithSchema.Parse(context.Replace(Table)));
			cls.Mode = DataSetClassMode.ConditionalInsert;
			cls.LookupColumn = Column;
		}
	}

	/// <summary>Reads the keys and references of the target database (the default connection) into the data set.</summary>
	public class Prepare : RunnableBase
	{
		protected override void DoRun(IShellContext context)
		{
			var model = DataSet.GetModel(context);
			string connection = context.GetDefaultConnection();
			if (String.IsNullOrEmpty(connection) || ProviderTool.GetFactory(connection) is Driver.Sqlite.SqliteDatabaseFactory)
				return;
			using (var conn = ProviderTool.Connect(connection))
			{
				model.LoadTargetStructure(conn);
			}
		}
	}

	/// <summary>Writes the data set into the target database (the default connection) in one transaction.</summary>
	public class Import : RunnableBase
	{
		protected override void DoRun(IShellContext context)
		{
			var model = DataSet.GetModel(context);
			string connection = context.GetDefaultConnection();
			var factory = ProviderTool.GetFactory(connection);
			using (DbConnection conn = ProviderTool.Connect(connection))
			using (var tran = conn.BeginTransaction())
			{
				var dmp = factory.CreateDumper(new ConnectionSqlOutputStream(conn, tran, factory.CreateDialect()), new SqlFormatProperties());
				model.WriteScript(dmp);
				tran.Commit();
			}
			context.OutputMessage("Data set imported");
		}
	}

	/// <summary>Writes the SQL script that imports the data set into File.</summary>
	public class WriteSql : RunnableBase
	{
		public string File { get; set; }

		protected override void DoRun(IShellContext context)
		{
			var model = DataSet.GetModel(context);
			var factory = ProviderTool.GetFactory(context.GetDefaultConnection());
			using (var writer = new StreamWriter(context.ResolveFile(context.Replace(File), ResolveFileMode.Output)))
			{
				var dmp = factory.CreateDumper(new SqlOutputStream(factory.CreateDialect(), writer, null), new SqlFormatProperties());
				model.WriteScript(dmp);
			}
		}
	}
}
