/*
 * Chooses which editor control shows a data-transfer source by testing the item's type against
 * tablespace kinds and then file-property kinds, returning the first match; items that match
 * nothing, null included, get an empty control.
 */
using System;
using TeldaVan.Core.Jobs;

namespace TeldaVan.Jobs
{
	public class DataTransferSourceTemplateSelector : Core.Utility.DataTemplateSelectorBase
	{
		protected override Type GetControlType(object item)
		{
			// The checks run top to bottom, so an item that passes more than one test gets the
			// control of the earliest one.
			if (item is DatabaseDataTransferTablespace) return typeof(DatabaseTablespaceControl);
			if (item is FileSourceTablespaceModel) return typeof(FileSourceControl);
			if (item is DbShellTablespaceModel) return typeof(DbShellTablespaceControlControl);
			if (item is LocalStorageTablespace) return typeof(LocalStorageTablespaceControl);
			if (item is LocalDbTablespace) return typeof(LocalDbTablespaceSourceControl);
			if (item is CsvFileProperties) return typeof(CsvFilePropertiesControl);
			if (item is DbfFileProperties) return typeof(DbfFilePropertiesControl);
			if (item is ShpFileProperties) return typeof(ShpFilePropertiesControl);
			if (item is XmlFileProperties) return typeof(XmlFilePropertiesControl);

			return typeof(EmptyControl);
		}
	}
}
