/*
 * Sources a tabular data editor reads: CSV, local storage, tables, views.
 */
namespace TeldaVan.Core.ProjectItems
{
	public enum TabularDataEditorSourceMode
	{
		Csv,LocalStorage,Table,View,TableList
	}
}
