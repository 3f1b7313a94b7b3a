using System.Data.Common;
using System.IO;
using System.Security.Policy;
using System.Windows;
using DbShell.Common;
using TeldaVan.Core.Files;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;

namespace TeldaVan.Core.Utility.Injecting
{
    public static class Dialog
    {
        public static void SaveSqlToFile(string sql)
        {
            var dialog = new SaveFileDialog();
            dialog.Filter = "SQL files (*.sql)|*.sql";
            if (dialog.ShowDialog() == true)
            {
                File.WriteAllText(dialog.FileName, sql);
            }
        }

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

        public static ItemSelectOptions GetVarialeSelectOptions()
        {
            var options = new ItemSelectOptions();
            options.ShowVariables = true;
            options.ShowConnections = false;
            options.ResultSelector = res => { return res.ChosenVariable; };
            return options;
        }

        public static bool ConfirmSql(string sql, DatabaseConnection conn = null)
        {
            var args = new ExecuteSqlEventArgs(sql, conn);
            var handled = false;
            Messenger.Default.Send<ConfirmSqlMessage>(new ConfirmSqlMessage(args, r => handled = r));
            return handled && args.Result;
        }


        public static bool Confirm(string text)
        {
            return Wizard.Instance.WaitDialog(text, "Confirm", Wizard.DialogButtons.YesNo)
                == Wizard.DialogButtonOption.Yes;
        }

        

        public static string SelectVariable()
        {
            return Wizard.Instance.SelectVariable(null);
        }

        

        public static string SelectVariable(string replacement)
        {
            return Wizard.Instance.SelectVariable(replacement);
        }

        public static string InputBox(string message, string defaultValue = null)
        {
            return Wizard.Instance.InputBox(message, "Input text", defaultValue);
        }
    }
}
