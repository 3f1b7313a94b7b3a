/*
 * Concrete job document for .dbsh files. ExecuteSpecial first asks ModuleManager whether the text
 * is a module and, if so, registers it instead of running a job. Otherwise LoadRunner passes the
 * text to the runner with a base directory taken from the file's folder, or from the project
 * folder for an unsaved document. The remaining overrides supply the extension, name prefix,
 * image, file filter, project item type and content key.
 */
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Messages;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.Utility;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Project;
using DbShell.Core.Runtime;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using RazorEngine.Templating;
using Microsoft.Win32;
using System;

namespace TeldaVan.Core.ContentModels
{
    public class DbshViewModel : DbShellExecutableViewModel
    {
        protected override bool ExecuteSpecial()
        {
            if(ModuleManager.IsModule(Document.Text))
            {
                ExecuteModule();
                return true;
            }
            return false;
        }

        /// <summary>
        /// A saved file is registered under its lower-cased path with its text and no alias; an
        /// unsaved document registers no files and passes its whole text as the alias. Errors go to
        /// the document log, and the finish message is written either way.
        /// </summary>
        private void ExecuteModule()
        {
            Dictionary<string, string> files = new Dictionary<string,string>();
            string alias = null;
            if(FileName != null)
            {
                files[FileName.ToLower()] = Document.Text;
            }
            else
            {
                alias = Document.Text;
            }
            ModuleManager.Instance.RegisterModules(files, alias, s => DispatchLogError(s));
            DispatchLogMessage("Module registration finished", ExecutableMessageType.Finish);
        }


        public override string Extension
        {
            get { return "dbsh"; }
        }

        public override string GeneratedPrefix
        {
            get { return "Job"; }
        }

        public override string Image
        {
            get { return "/Images/jobsmall.png"; }
        }

        protected override ContentBasedProjectItem CreateProjectItem()
        {
            return new DbshProjectItem(DatabaseProject.Instance);
        }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<DbshProjectItem>();
        }

        protected override string DialogFilter
        {
            get { return @"DbShell job file (.dbsh)|*.dbsh"; }
        }

        public override string GetContentKey(bool includeConnection)
        {
            // Unsaved documents have no content key; saved ones are keyed by "file" plus the full
            // path.
            if (FileName != null)
            {
                return CreateContentKey(includeConnection, "dbsh", new[]{"file", FileName});
            }
            return null;
        }

        /// <summary>
        /// Always returns true; e.g. FileName jobs\daily.dbsh gives base directory jobs, while an
        /// unsaved document uses the project folder.
        /// </summary>
        protected override bool LoadRunner(ShellRunner runner)
        {
            var text = Document.Text;
            string directory = DatabaseProject.Instance.ProjectFolder;
            if (FileName != null)
            {
                directory = Path.GetDirectoryName(FileName);
            }
            runner.LoadString(text, directory);
            return true;
        }
    }
}
