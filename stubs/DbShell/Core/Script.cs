// Stand-in for DbShell's Script: runs SQL (its text and/or files, split at GO lines) on a connection, optionally in one transaction.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using DbShell.Common;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Sql;

namespace DbShell.Core
{
	[XamlContent("Command")]
	public class Script : RunnableBase
	{
		/// <summary>SQL text.</summary>
		public string Command { get; set; }
		/// <summary>SQL files, run after Command.</summary>
		public string[] Files { get; set; }
		/// <summary>Provider string; null = the context's default connection.</summary>
		public string Connection { get; set; }
		/// <summary>Encoding of the files (UTF-8 when not set).</summary>
		public Encoding FileEncoding { get; set; }
		/// <summary>Command timeout in seconds (0 = no limit).</summary>
		public int Timeout { get; set; }
		public bool UseTransactions { get; set; }

		protected override void DoRun(IShellContext context)
		{
			var scripts = new List<string>();
			if (!string.IsNullOrEmpty(Command))
				scripts.Add(Command);
			foreach (var file in Files ?? new string[0])
			{
				string path = context.ResolveFile(context.Replace(file), ResolveFileMode.Input);
				context.OutputMessage("Running script " + path);
				scripts.Add(File.ReadAllText(path, FileEncoding ?? Encoding.UTF8));
			}
			var provider = ConnectionProvider.Resolve(context, Connection);
			using (var conn = provider.Connect())
			{
				DbTransaction tran = UseTransactions ? conn.BeginTransaction() : null;
				try
				{
					foreach (var sql in scripts)
					{
						foreach (var batch in GoSplitter.GoSplit(sql))
						{
							if (string.IsNullOrWhiteSpace(batch.Data))
								continue;
							using (var cmd = conn.CreateCommand())
							{
								cmd.Transaction = tran;
								cmd.CommandText = batch.Data;
								cmd.CommandTimeout = Timeout;
								cmd.ExecuteNonQuery();
							}
						}
					}
					tran?.Commit();
				}
				catch
				{
					tran?.Rollback();
					throw;
				}
				finally
				{
					tran?.Dispose();
				}
			}
		}
	}
}
