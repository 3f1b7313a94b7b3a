/*
 * Maps each job step kind (SQL script, DbShell, related-data sync, data transfer, data duplication
 * and SQL dump import) to its editor control; the first matching type test decides, and any other
 * item falls back to an empty control.
 */
using TeldaVan.Core.Jobs;
using TeldaVan.Core.RelatedDataSync;
using TeldaVan.RelatedDataSync;

namespace TeldaVan.Jobs
{
	public class JobStepTemplateSelector : Core.Utility.DataTemplateSelectorBase
	{
		protected override System.Type GetControlType(object item)
		{
			if (item is SqlScriptStep) return typeof(SqlScriptStepControl);
			if (item is DbShellStep) return typeof(DbShellStepControl);
			if (item is RelatedDataSyncStep) return typeof(RelatedDataSyncStepControl);
			if (item is DataTransferStep) return typeof(DataTransferStepControl);
			if (item is DataDuplicatorStep) return typeof(DataDuplicatorStepControl);
			if (item is ImportSqlDumpStep) return typeof(ImportSqlDumpStepControl);

			return typeof(EmptyControl);
		}
	}
}
