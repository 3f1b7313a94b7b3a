/*
 * License feature keys kept as string constants and checked through Licensing.HasFeature and the
 * RequiredFeature setting on popup menus, as SqlScriptAppObject shows. The string values are what
 * get passed to those checks, so changing a value changes which feature is meant, while renaming a
 * field does not. Values need not match the field spelling, and each one should stay unique so two
 * features are not confused.
 */
namespace TeldaVan.Core.Project
{
	public static class Features
	{
		public const string ColumnManager = "column_manager";
		public const string TableLayout = "table_layout";
		public const string Favorites = "favorites";
		public const string CodeCompletion = "code_completion";
		public const string CurrentCommand = "current_command";
		public const string PortableView = "pview";
		public const string Workspaces = "workspaces";
		public const string DiagramToImage = "diagram_to_image";
		public const string MasterDetail = "master_detail";
		public const string StorageSave = "storage_save";
		public const string StorageExport = "storage_export";
		public const string ConnectionReplacemens = "conn _replacements";
		public const string CascadeOperations = "cascade_operations";
		public const string WidgetDesigner = "widget_designer";
		public const string AdvancedMap = "advanced_map";
		public const string QueryDesigner = "query_designer";
		public const string Excel = "excel";
		public const string SearchData = "search_data";
		public const string SqlRepeater = "sql_repeater";
		public const string MultiDatabase = "multi_database";
		public const string ModelSync = "model_sync";
		public const string RelatedDataDialog = "related_data_dialog";
		public const string DataDuplicator = "data_duplicator";
		public const string TransposeGrid = "transpose_grid";
		public const string QuickSelectionMenu = "quick_selection_menu";
		public const string TableBackup = "table_backup";
		public const string RelatedDataSync = "related_data_sync";
		public const string WmsLayers = "wms_layers";
		public const string MaxDocumentsCount = "max_documents_count";
		public const string RequireEmail = "require_email";
		public const string AutoActivateTrial = "auto_activate_trial";
	}
}
