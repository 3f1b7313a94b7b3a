/*
 * Two enums: which SQL statement kind to generate from data, and whether filtered, all or selected
 * rows are used.
 */
using TeldaVan.Core.GridView;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.DialogModels
{
	public enum GenerateSqlDataCommandType
	{
		Insert,
		Update,
		Delete,
		InsertIfNotExists,
		InsertOrUpdate,
		DeleteOther,
		Select
	}
	public enum GenerateSqlRowsType
	{
		FilteredRows,
		AllRows,
		SelectedRows,
	}
}
