/*
 * Abstraction over the modal dialogs and message boxes that core code asks the UI to show, so
 * logic calls these methods instead of window classes. Many dialogs take a model object and return
 * a bool result. Input boxes return the entered string instead.
 */
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Diagrams;
using TeldaVan.Core.Filtering;
using TeldaVan.Core.GridView;
using TeldaVan.Core.LocalDb;
using TeldaVan.Core.Maps;
using TeldaVan.Core.Project;
using TeldaVan.Core.Relations;
using TeldaVan.Core.RelatedDataSync;
using DbShell.Common;
using DbShell.Driver.Common.Structure;
using System;
using System.Collections.Generic;

namespace TeldaVan.Core.Interfaces
{
	public interface IDialogService
	{
		bool ShowConnectionDialog(StoredConnection model);
		void ShowChooseColumnsWindow(TableDataViewModelBase table);
		/// <summary>
		/// defValue is optional and null when omitted.
		/// </summary>
		string InputBox(string message, string defValue = null);
		string InputBoxWithCombo(string message, IEnumerable<string> variants, string defValue = null);
		/// <summary>
		/// text is passed by ref so the implementation can replace the caller's string.
		/// </summary>
		bool EditText(string message, ref string text);
		bool Confirm(string message);
		/// <summary>
		/// Returns bool? instead of bool, giving a third outcome besides true and false.
		/// </summary>
		bool? ConfirmWithCancel(string message);
		void Info(string message);
		void Warn(string message);
		void Error(string message);
		string EditFilterBox(string defValue = null);
		bool CustomAutoFilterDialog(CustomAutoFilterModelBase model);
		bool ConfirmSql(string sql, DatabaseConnection connection);
		bool ShowChooseReferenceWindow(ChooseReferenceViewModel model);
		bool SplitDataDialog(SplitOrMergeDataDialogModel model);
		bool MergeDataDialog(MergeDataFromOtherTablesDialogModel model);
		/// <summary>
		/// Any number of button captions may be passed; the nullable int result leaves room for a
		/// no-choice outcome.
		/// </summary>
		int? ConfirmCustom(string message, params string[] buttons);
		/// <summary>
		/// Two overloads: one takes an exception and a flag, the other a message and detail text.
		/// </summary>
		void ShowError(Exception err, bool canSendToFeedback);
		void ShowError(string message, string detail);
		bool NewDialog(NewDialogModel model);
		bool ShowOptionsDialog(OptionsModel model);
		bool ShowLicensingDialog(LicenseWindowModel model);
		bool ShowReplacementMacroDialog(ShowReplaceMacroDialogModel model);
		void ShowChooseDiagramWindows(DiagramViewModel model);
		bool FavoriteDialog(FavoriteDialogViewModel model);
		bool ShowLineNumberDialog(LineNumberDialogModel model);
		void ShowProcessWindow(ProcessViewModel process);
		void ShowAboutWindow(AboutWindowViewModel model);
		/// <summary>
		/// Unlike the bool dialogs, this returns the NameWithSchema itself, starting from defname.
		/// </summary>
		NameWithSchema NameWithSchemaWindow(string msg, NameWithSchema defname);
		bool SaveWorkspace(WorkspaceDialogModel model);
		void LayoutWizard(LayoutWizardModel model);
		bool ShowMergeModelWindow(MergeModelDialogModel model);
		bool ShowMapProviderDialog(MapProviderDialogModel model);
		bool SwitchConnection(SwitchConnectionDialogModel model);
		bool ShowInMap(ShowInMapDialogModel model);
		void ShowSearchDataWindow(SearchDataDialogModel searchDataModel);
		bool ShowTimeIntervalDialog(TimeIntervalEditorModel model);
		bool EditMultiDatabase(MultiDatabaseDialogModel model);
		void InfoFindReplace(string message);
		bool ChooseDatabase(ChooseDatabaseDialogModel model);
		void RelatedDataDialog(RelatedDataDialogModel model);
		void ShowDiagnosticsWindow();
		bool ConfirmSaveChangeSet(ConfirmSaveChangeSetDialogModel model);
		bool NaturalJoinDialog(NaturalJoinDialogModel model);
		/// <summary>
		/// Takes an untyped model, unlike the strongly typed dialog models around it.
		/// </summary>
		bool AskForParameters(Object model);
		bool ShowRestoreTableBackupDialog(RestoreTableBackupDialogModel model);
		void GenerateSqlFromData(GenerateSqlFromDataDialogModel model);
		bool EditLocalTable(EditLocalTableDialogModel model);
		bool TransformCellDataDialog(TransformCellDataDialogModel model);
		bool ShowDataSynchronizationWizard(DataSynchronizationWizardModel model);
		/// <summary>
		/// Returns the edited SQL as a string rather than a bool.
		/// </summary>
		string EditSql(string sql);
		void FeatureNotSupportedDialog(string message);
	}
}
