/*
 * Static entry point for the user dialogs used across the core. File saves, SQL confirmation,
 * variable picker options and simple wizard prompts are handled here directly; every other method
 * forwards its arguments unchanged to the registered dialog service and returns its result.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Security.Policy;
using System.Windows;
using DbShell.Common;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Files;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.Relations;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;

namespace TeldaVan.Core.Utility.Injecting
{
    public static class Dialog
    {
        /// <summary>
        /// Writes the file only when the user confirms the dialog; cancelling does nothing.
        /// </summary>
        public static void SaveSqlToFile(string sql)
        {
            var dialog = new SaveFileDialog();
            dialog.Filter = "SQL files (*.sql)|*.sql";
            if (dialog.ShowDialog() == true)
            {
                File.WriteAllText(dialog.FileName, sql);
            }
        }

        /// <summary>
        /// Proposes defaultName, writes the SQL to the chosen file and registers that file in the
        /// current project as a new SQL script item; cancelling does nothing.
        /// </summary>
        public static void SaveSqlToProject(string sql, DatabaseConnection conn, string defaultName)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "SQL File (*.sql)|*.sql";
            sfd.AddExtension = true;
            sfd.FileName = defaultName;
            if (sfd.ShowDialog() == true)
            {
                string fileName = sfd.FileName;
                File.WriteAllText(fileName, sql);

                TextFileViewModel.CreateNew<SqlScriptProjectItem>().ProjectItem.AddToProject(fileName, System.IO.Path.GetFileName(fileName));
                return;
            }
        }

        /// <summary>
        /// Options for a picker that lists variables but not connections and returns the chosen
        /// variable.
        /// </summary>
        public static ItemSelectOptions GetVarialeSelectOptions()
        {
            var options = new ItemSelectOptions();
            options.ShowVariables = true;
            options.ShowConnections = false;
            options.ResultSelector = res => { return res.ChosenVariable; };
            return options;
        }

        /// <summary>
        /// Sends a ConfirmSqlMessage and reads handled right after Send, so only a recipient that
        /// calls back during Send counts. The result is true only when a handler reported true and
        /// the event args hold Result true; with no recipient it is false.
        /// </summary>
        public static bool ConfirmSql(string sql, DatabaseConnection conn = null)
        {
            var args = new ExecuteSqlEventArgs(sql, conn);
            var handled = false;
            Messenger.Default.Send<ConfirmSqlMessage>(new ConfirmSqlMessage(args, r => handled = r));
            return handled && args.Result;
        }


        /// <summary>
        /// True only when the user picks Yes in the wizard's Yes/No dialog.
        /// </summary>
        public static bool Confirm(string text)
        {
            return Wizard.Instance.WaitDialog(text, "Confirm", Wizard.DialogButtons.YesNo)
                == Wizard.DialogButtonOption.Yes;
        }

        

        public static string SelectVariable()
        {
            return Wizard.Instance.SelectVariable(null);
        }

        

        /// <summary>
        /// The replacement is passed through to the wizard; the parameterless overload passes null.
        /// </summary>
        public static string SelectVariable(string replacement)
        {
            return Wizard.Instance.SelectVariable(replacement);
        }

        /// <summary>
        /// Shown with the title "Input text"; the wizard's return value is returned as is.
        /// </summary>
        public static string InputBox(string message, string defaultValue = null)
        {
            return Wizard.Instance.InputBox(message, "Input text", defaultValue);
        }

        /// <summary>
        /// The other dialogs are the registered dialog service's.
        /// </summary>
        private static IDialogService Service
        {
            get { return TeldaVan.Core.Injecting.Dialog; }
        }

        /// <summary>
        /// This and every method below resolve Service again on each call and return its result
        /// unchanged.
        /// </summary>
        public static bool AskForParameters(Object model)
        {
            return Service.AskForParameters(model);
        }

        public static int? ConfirmCustom(string message, params string[] buttons)
        {
            return Service.ConfirmCustom(message, buttons);
        }

        public static bool ConfirmSaveChangeSet(ConfirmSaveChangeSetDialogModel model)
        {
            return Service.ConfirmSaveChangeSet(model);
        }

        public static bool? ConfirmWithCancel(string message)
        {
            return Service.ConfirmWithCancel(message);
        }

        /// <summary>
        /// The ref parameter lets the service hand back the edited text.
        /// </summary>
        public static bool EditText(string message, ref string text)
        {
            return Service.EditText(message, ref text);
        }

        public static void Error(string message)
        {
            Service.Error(message);
        }

        public static void FeatureNotSupportedDialog(string message)
        {
            Service.FeatureNotSupportedDialog(message);
        }

        public static void GenerateSqlFromData(GenerateSqlFromDataDialogModel model)
        {
            Service.GenerateSqlFromData(model);
        }

        /// <summary>
        /// Declared as an extension method, so it can be called as message.Info().
        /// </summary>
        public static void Info(this string message)
        {
            Service.Info(message);
        }

        public static void InfoFindReplace(string message)
        {
            Service.InfoFindReplace(message);
        }

        public static string InputBoxWithCombo(string message, IEnumerable<string> variants, string defValue = null)
        {
            return Service.InputBoxWithCombo(message, variants, defValue);
        }

        public static void LayoutWizard(LayoutWizardModel model)
        {
            Service.LayoutWizard(model);
        }

        public static bool MergeDataDialog(MergeDataFromOtherTablesDialogModel model)
        {
            return Service.MergeDataDialog(model);
        }

        public static NameWithSchema NameWithSchemaWindow(string msg, NameWithSchema defname)
        {
            return Service.NameWithSchemaWindow(msg, defname);
        }

        public static bool NewDialog(NewDialogModel model)
        {
            return Service.NewDialog(model);
        }

        public static bool SaveWorkspace(WorkspaceDialogModel model)
        {
            return Service.SaveWorkspace(model);
        }

        public static void ShowAboutWindow(AboutWindowViewModel model)
        {
            Service.ShowAboutWindow(model);
        }

        public static void ShowChooseColumnsWindow(TableDataViewModelBase table)
        {
            Service.ShowChooseColumnsWindow(table);
        }

        public static bool ShowChooseReferenceWindow(ChooseReferenceViewModel model)
        {
            return Service.ShowChooseReferenceWindow(model);
        }

        public static bool ShowConnectionDialog(StoredConnection model)
        {
            return Service.ShowConnectionDialog(model);
        }

        public static bool ShowDataSynchronizationWizard(DataSynchronizationWizardModel model)
        {
            return Service.ShowDataSynchronizationWizard(model);
        }

        public static void ShowDiagnosticsWindow()
        {
            Service.ShowDiagnosticsWindow();
        }

        /// <summary>
        /// One overload takes an exception plus a flag for offering feedback; the other takes a
        /// message and detail text.
        /// </summary>
        public static void ShowError(Exception err, bool canSendToFeedback)
        {
            Service.ShowError(err, canSendToFeedback);
        }

        public static void ShowError(string message, string detail)
        {
            Service.ShowError(message, detail);
        }

        public static bool ShowMergeModelWindow(MergeModelDialogModel model)
        {
            return Service.ShowMergeModelWindow(model);
        }

        public static bool ShowOptionsDialog(OptionsModel model)
        {
            return Service.ShowOptionsDialog(model);
        }

        public static void ShowProcessWindow(ProcessViewModel process)
        {
            Service.ShowProcessWindow(process);
        }

        public static bool ShowRestoreTableBackupDialog(RestoreTableBackupDialogModel model)
        {
            return Service.ShowRestoreTableBackupDialog(model);
        }

        public static bool SplitDataDialog(SplitOrMergeDataDialogModel model)
        {
            return Service.SplitDataDialog(model);
        }

        public static bool SwitchConnection(SwitchConnectionDialogModel model)
        {
            return Service.SwitchConnection(model);
        }

        public static bool TransformCellDataDialog(TransformCellDataDialogModel model)
        {
            return Service.TransformCellDataDialog(model);
        }

        public static void Warn(string message)
        {
            Service.Warn(message);
        }
    }
}
