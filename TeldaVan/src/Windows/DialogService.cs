/*
 * Implements IDialogService by pairing each request with a window or a message box. ShowModal sets
 * the model as the window's DataContext, makes the active program window its owner and turns
 * ShowDialog into a plain bool. Message marshals to the UI thread and waits for the answer, while
 * the ShowError overloads post themselves there and return at once. Methods that return a value
 * read it from the window or model after it closes, and most give null or false on cancel. The
 * static DontShowErrorsTime silences error windows for an hour, but not the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DbShell.Driver.Common.Structure;
using log4net;
using TeldaVan.Core;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Diagrams;
using TeldaVan.Core.Filtering;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.LocalDb;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Maps;
using TeldaVan.Core.Project;
using TeldaVan.Core.RelatedDataSync;
using TeldaVan.Core.Relations;
using TeldaVan.Maps;

namespace TeldaVan.Windows
{
    /// <summary>
    /// The program's dialogs behind Injecting.Dialog: each method opens the window that serves it
    /// with its model, over the window the user works in, and returns what the user chose.
    /// </summary>
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Log for Error and ShowError; errors are written here even when no window is shown.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(DialogService));
        /// <summary>
        /// Caption of every message box opened by Message.
        /// </summary>
        private const string Caption = AppInfo.AppLongName;

        /// <summary>
        /// Set when the user ticks "don't show errors" in the error window; errors in the hour
        /// after it are only logged (the diagnostics window shows them).
        /// </summary>
        public static DateTime? DontShowErrorsTime;

        /// <summary>
        /// The active window of the program, else the main window once shown; null before that.
        /// </summary>
        private static Window ActiveWindow()
        {
            var app = Application.Current;
            if (app == null)
                return null;
            // IsLoaded skips windows that are created but not yet shown, since such a window
            // cannot be set as an owner.
            var active = app.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive && x.IsLoaded);
            if (active != null)
                return active;
            // When no program window is active, for instance while another application has the
            // focus, the main window is used if it has been shown.
            return app.MainWindow != null && app.MainWindow.IsLoaded ? app.MainWindow : null;
        }

        private static bool ShowModal(Window window, object model = null)
        {
            // Without a model the window keeps the DataContext it set itself, as ConnectionWindow
            // does.
            if (model != null)
                window.DataContext = model;
            var owner = ActiveWindow();
            // A window cannot own itself, so the owner is set only when it differs.
            if (owner != null && owner != window)
                window.Owner = owner;
            // ShowDialog returns a bool?, and only true counts, so a false or null result reads as
            // false.
            return window.ShowDialog() == true;
        }

        /// <summary>
        /// Called off the UI thread (a background job), it waits for the answer on the UI thread.
        /// </summary>
        private static MessageBoxResult Message(string message, MessageBoxButton buttons, MessageBoxImage image)
        {
            var app = Application.Current;
            // Off the UI thread the call repeats itself there through Invoke, which blocks the
            // worker until the user answers.
            if (app != null && !app.Dispatcher.CheckAccess())
                return app.Dispatcher.Invoke(() => Message(message, buttons, image));
            var owner = ActiveWindow();
            // With an owner, the box is modal to that window and stays in front of it.
            if (owner != null)
                return MessageBox.Show(owner, message, Caption, buttons, image);
            return MessageBox.Show(message, Caption, buttons, image);
        }

        public bool ShowConnectionDialog(StoredConnection model)
        {
            // ConnectionWindow sets the connection as its own DataContext, so no model is passed.
            return ShowModal(new ConnectionWindow(model));
        }

        /// <summary>
        /// The chosen columns become the table's column layout.
        /// </summary>
        public void ShowChooseColumnsWindow(TableDataViewModelBase table)
        {
            // Without a table or its Display there are no columns to choose, so nothing opens.
            if (table == null || table.Display == null)
                return;
            // The paths of the current columns, as strings, are passed to the model as the active
            // columns, next to all available ones.
            var active = table.Display.Columns.Select(x => x.ColumnPath.ToString()).ToList();
            var model = new ChooseColumnsViewModel(table.Display.GetAvailableColumns(), active);
            model.DisableAutomaticJoins = MainWindowModel.Instance.GetNotNullColumnLayout(table).DisableAutomaticJoins;
            if (ShowModal(new ChooseColumnsWindow(), model))
            {
                // The layout goes to MainWindowModel only when the user confirmed; cancelling
                // leaves the columns as they were.
                MainWindowModel.Instance.SetColumnLayout(model.GetLayout(), model.DisableAutomaticJoins);
            }
        }

        /// <summary>
        /// Null when cancelled.
        /// </summary>
        public string InputBox(string message, string defValue = null)
        {
            var win = new InputBoxWindow { Message = message, Value = defValue };
            // The value is read from the window after it closes.
            return ShowModal(win) ? win.Value : null;
        }

        public string InputBoxWithCombo(string message, IEnumerable<string> variants, string defValue = null)
        {
            var win = new InputBoxWithComboWindow { Message = message, Variants = variants, Value = defValue };
            // Same as InputBox, with the variants offered in a combo box.
            return ShowModal(win) ? win.Value : null;
        }

        public bool EditText(string message, ref string text)
        {
            var win = new EditTextWindow { Message = message, Value = text };
            // On cancel, text keeps its value and false is returned.
            if (!ShowModal(win))
                return false;
            text = win.Value;
            return true;
        }

        public bool Confirm(string message)
        {
            // Only Yes confirms; any other result gives false.
            return Message(message, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public bool? ConfirmWithCancel(string message)
        {
            // Yes is true, No is false, and Cancel or closing the box is null.
            switch (Message(message, MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
            {
                case MessageBoxResult.Yes: return true;
                case MessageBoxResult.No: return false;
                default: return null;
            }
        }

        public void Info(string message)
        {
            Message(message, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void Warn(string message)
        {
            Message(message, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void Error(string message)
        {
            // Logged before the box opens, so the message is in the log even while the box waits
            // for an answer.
            _log.Error(message);
            Message(message, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// The window's Result: the filter expression, empty after Clear; cancelling keeps defValue.
        /// </summary>
        public string EditFilterBox(string defValue = null)
        {
            var win = new EditFilterWindow { Value = defValue };
            // ShowModal's outcome is ignored; only the window's Result is returned.
            ShowModal(win);
            return win.Result;
        }

        public bool CustomAutoFilterDialog(CustomAutoFilterModelBase model)
        {
            return ShowModal(new CustomAutoFilterWindow(), model);
        }

        /// <summary>
        /// The connection is named; it is marked when it is not the current one.
        /// </summary>
        public bool ConfirmSql(string sql, DatabaseConnection connection)
        {
            // Without a connection, the current one is named.
            var conn = connection ?? DatabaseConnection.Current;
            // The warning appears only for an explicit connection other than the current one;
            // passing null or the current connection never warns.
            var win = new ConfirmDatabaseChangesWindow
            {
                SqlText = sql,
                ConnectionLabel = conn != null ? conn.Item.UserFriendlyName : null,
                ConnectionWarning = connection != null && connection != DatabaseConnection.Current,
            };
            return ShowModal(win);
        }

        public bool ShowChooseReferenceWindow(ChooseReferenceViewModel model)
        {
            return ShowModal(new ChooseReferenceWindow(), model);
        }

        public bool SplitDataDialog(SplitOrMergeDataDialogModel model)
        {
            // Split and merge share one window and differ only by title and model.
            return ShowModal(new SplitOrMergeDataWindow { Title = "Split data" }, model);
        }

        public bool MergeDataDialog(MergeDataFromOtherTablesDialogModel model)
        {
            return ShowModal(new SplitOrMergeDataWindow { Title = "Merge data" }, model);
        }

        public int? ConfirmCustom(string message, params string[] buttons)
        {
            var win = new CustomConfirmWindow(message, buttons);
            // The window's own Result is returned, whatever ShowDialog reported.
            ShowModal(win);
            return win.Result;
        }

        /// <summary>
        /// Always logged; shown unless the user asked not to see errors within the last hour.
        /// Safe to call from any thread.
        /// </summary>
        public void ShowError(Exception err, bool canSendToFeedback)
        {
            // Off the UI thread, Dispatch posts this same call there and returns false, so this
            // call stops and the posted one logs and shows the error.
            if (!Dispatch(() => ShowError(err, canSendToFeedback)))
                return;
            _log.Error("Error", err);
            if (SuppressErrors)
                return;
            ShowModal(new ErrorWindow(err) { AllowSend = canSendToFeedback });
        }

        public void ShowError(string message, string detail)
        {
            if (!Dispatch(() => ShowError(message, detail)))
                return;
            _log.Error(message + "\n" + detail);
            if (SuppressErrors)
                return;
            ShowModal(new ErrorWindow(message, detail));
        }

        private static bool SuppressErrors
        {
            // If the box was ticked 30 minutes ago, errors stay hidden; after 60 minutes they show
            // again, and with no time set they always show.
            get { return DontShowErrorsTime.HasValue && DateTime.Now - DontShowErrorsTime.Value < TimeSpan.FromHours(1); }
        }

        /// <summary>
        /// False when called off the UI thread: the action is then posted to it.
        /// </summary>
        private static bool Dispatch(Action action)
        {
            var app = Application.Current;
            // Without an Application the action runs inline, as it would on the UI thread.
            if (app == null || app.Dispatcher.CheckAccess())
                return true;
            // BeginInvoke does not wait, unlike Message, so the caller goes on at once.
            app.Dispatcher.BeginInvoke(action);
            return false;
        }

        public bool NewDialog(NewDialogModel model)
        {
            return ShowModal(new NewDialogWindow(), model);
        }

        public bool ShowOptionsDialog(OptionsModel model)
        {
            // OptionsWindow receives its model through its constructor.
            return ShowModal(new OptionsWindow(model));
        }

        public bool ShowLicensingDialog(LicenseWindowModel model)
        {
            return ShowModal(new EnterLicenseWindow(), model);
        }

        public bool ShowReplacementMacroDialog(ShowReplaceMacroDialogModel model)
        {
            return ShowModal(new ShowReplaceMacroDialogWindow(), model);
        }

        public void ShowChooseDiagramWindows(DiagramViewModel model)
        {
            // Whether the user confirmed is not reported.
            ShowModal(new ChooseDiagramTablesWindow(), model);
        }

        public bool FavoriteDialog(FavoriteDialogViewModel model)
        {
            return ShowModal(new FavoritePropertiesWindow(), model);
        }

        public bool ShowLineNumberDialog(LineNumberDialogModel model)
        {
            return ShowModal(new GoToLineWindow(), model);
        }

        /// <summary>
        /// Modeless: the process keeps running while its window is open.
        /// </summary>
        public void ShowProcessWindow(ProcessViewModel process)
        {
            var win = new ShowProcessWindow { DataContext = process };
            // The window is owned by the active window but shown with Show, so this method returns
            // at once.
            var owner = ActiveWindow();
            if (owner != null)
                win.Owner = owner;
            win.Show();
        }

        public void ShowAboutWindow(AboutWindowViewModel model)
        {
            ShowModal(new AboutWindow(), model);
        }

        /// <summary>
        /// Null when cancelled.
        /// </summary>
        public NameWithSchema NameWithSchemaWindow(string msg, NameWithSchema defname)
        {
            var model = new NameWithSchemaDialogModel(defname) { Message = msg };
            // The full name is read from the model only when the dialog was confirmed.
            return ShowModal(new NameWithSchemaWindow(), model) ? model.FullName : null;
        }

        public bool SaveWorkspace(WorkspaceDialogModel model)
        {
            return ShowModal(new SaveWorkspaceWindow(), model);
        }

        public void LayoutWizard(LayoutWizardModel model)
        {
            ShowModal(new LayoutWizardWindow(), model);
        }

        public bool ShowMergeModelWindow(MergeModelDialogModel model)
        {
            return ShowModal(new MergeModelWindow(), model);
        }

        public bool ShowMapProviderDialog(MapProviderDialogModel model)
        {
            return ShowModal(new MapProviderWindow(), model);
        }

        public bool SwitchConnection(SwitchConnectionDialogModel model)
        {
            return ShowModal(new SwitchConnectionWindow(), model);
        }

        public bool ShowInMap(ShowInMapDialogModel model)
        {
            return ShowModal(new ShowInMapWindow(), model);
        }

        public void ShowSearchDataWindow(SearchDataDialogModel searchDataModel)
        {
            // SearchDataWindow itself decides how its window is shown.
            SearchDataWindow.ShowModel(searchDataModel);
        }

        public bool ShowTimeIntervalDialog(TimeIntervalEditorModel model)
        {
            return ShowModal(new TimeIntervalPickerWindow(), model);
        }

        public bool EditMultiDatabase(MultiDatabaseDialogModel model)
        {
            return ShowModal(new EditMultiDatabaseWindow(), model);
        }

        public void InfoFindReplace(string message)
        {
            // Reported like any other information message.
            Info(message);
        }

        public bool ChooseDatabase(ChooseDatabaseDialogModel model)
        {
            return ShowModal(new ChooseDatabaseWindow(), model);
        }

        public void RelatedDataDialog(RelatedDataDialogModel model)
        {
            ShowModal(new RelatedDataWindow(), model);
        }

        public void ShowDiagnosticsWindow()
        {
            DiagnosticConsoleWindow.ShowDiagnostics();
        }

        public bool ConfirmSaveChangeSet(ConfirmSaveChangeSetDialogModel model)
        {
            return ShowModal(new ConfirmSaveChangeSetWindow(), model);
        }

        public bool NaturalJoinDialog(NaturalJoinDialogModel model)
        {
            return ShowModal(new NaturalJoinWindow(), model);
        }

        public bool AskForParameters(object model)
        {
            // Any model type is accepted and becomes the window's DataContext.
            return ShowModal(new ParametersWindow(), model);
        }

        public bool ShowRestoreTableBackupDialog(RestoreTableBackupDialogModel model)
        {
            return ShowModal(new RestoreTableBackupWindow(), model);
        }

        public void GenerateSqlFromData(GenerateSqlFromDataDialogModel model)
        {
            ShowModal(new GenerateSqlFromDataWindow(), model);
        }

        public bool EditLocalTable(EditLocalTableDialogModel model)
        {
            return ShowModal(new EditLocalTableWindow(), model);
        }

        public bool TransformCellDataDialog(TransformCellDataDialogModel model)
        {
            return ShowModal(new TransformCellDataWindow(), model);
        }

        public bool ShowDataSynchronizationWizard(DataSynchronizationWizardModel model)
        {
            return ShowModal(new DataSynchronizationWizardWindow(), model);
        }

        /// <summary>
        /// Null when cancelled.
        /// </summary>
        public string EditSql(string sql)
        {
            var win = new EditSqlWindow { SqlText = sql };
            // The edited SQL is read back from the window only after OK.
            return ShowModal(win) ? win.SqlText : null;
        }

        public void FeatureNotSupportedDialog(string message)
        {
            // The message becomes the model's detail, and the result is dropped.
            ShowModal(new FeatureNotSupportedWindow(), new FeatureNotSupportedDialogModel { DetailMessage = message });
        }
    }
}
