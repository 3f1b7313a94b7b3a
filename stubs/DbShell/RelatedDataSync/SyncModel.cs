// Stand-in for DbShell's SyncModel: the definition of a related-data sync (sources, targets, references, logging, prolog/epilog); running it makes it the sync of the context.
using System.Collections.Generic;
using DbShell.Common;
using DbShell.Core.Utility;

namespace DbShell.RelatedDataSync
{
	public class SyncModel : RunnableBase
	{
		/// <summary>Context variable holding the sync model that the following Run / CreateProcedure command executes.</summary>
		internal const string ContextVariable = "__RelatedDataSync.SyncModel";

		public bool IsFlatSync { get; set; }
		public bool AllowBulkCopy { get; set; }
		public List<Source> Sources { get; set; } = new List<Source>();
		public List<Target> Targets { get; set; } = new List<Target>();
		public List<TargetReference> TargetReferences { get; set; } = new List<TargetReference>();
		public List<LogHandlerBase> LogHandlers { get; set; } = new List<LogHandlerBase>();
		public List<Parameter> Parameters { get; set; } = new List<Parameter>();
		public string SqlPrologBeforeBeginTransaction { get; set; }
		public string SqlPrologAfterBeginTransaction { get; set; }
		public string SqlEpilogBeforeCommitTransaction { get; set; }
		public string SqlEpilogAfterCommitTransaction { get; set; }
		/// <summary>Schema (or template) written instead of the schema of every source table.</summary>
		public string SourceSchemaTemplate { get; set; }

		/// <summary>Source tables are read from the given schema template (e.g. "(@NOQUOTE)$SRC", written unquoted).</summary>
		public void ReplaceSouceSchemaByTemplate(string template)
		{
			SourceSchemaTemplate = template;
		}

		/// <summary>Target tables are written to the given schema template; references keep matching the former names.</summary>
		public void ReplaceTargetSchemaByTemplate(string template)
		{
			foreach (var target in Targets)
			{
				if (target.OriginalUniqueName == null)
					target.OriginalUniqueName = target.UniqueName;
				target.TableSchema = template;
			}
		}

		protected override void DoRun(IShellContext context)
		{
			context.SetVariable(ContextVariable, this);
		}
	}
}
