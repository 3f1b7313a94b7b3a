/*
 * Chooses the editor control for a data-transfer target by testing the item's type in order; the
 * first matching test wins, and anything unmatched, null included, gets an empty control.
 */
using TeldaVan.Core.Jobs;

namespace TeldaVan.Jobs
{
	public class DataTransferTargetTemplateSelector : Core.Utility.DataTemplateSelectorBase
	{
		protected override System.Type GetControlType(object item)
		{
			if (item is DatabaseDataTransferTablespace) return typeof(DatabaseTablespaceControl);
			if (item is QuickExportSettings) return typeof(QuickExportSettingsControl);
			// Single-table targets and batch mapping settings share one options control.
			if (item is TableDataTransferTarget) return typeof(TableTargetOptionsControl);
			if (item is DatabaseDataTransferBatchMappingSettings) return typeof(TableTargetOptionsControl);
			if (item is DbShellTablespaceModel) return typeof(DbShellTablespaceControlControl);
			// Local database tablespaces get a target-side control, separate from the one used for
			// sources.
			if (item is LocalDbTablespace) return typeof(LocalDbTablespaceTargetControl);
			if (item is LocalStorageTablespace) return typeof(LocalStorageTablespaceControl);
			if (item is CsvFileProperties) return typeof(CsvFilePropertiesControl);
			if (item is FileTargetTablespaceModel) return typeof(FileTargetControl);

			return typeof(EmptyControl);
		}
	}
}
