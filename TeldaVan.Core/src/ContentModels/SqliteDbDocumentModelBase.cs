/*
 * Base for documents backed by a local SQLite file. DeleteOnClose doubles as the modified flag,
 * and saving only clears it. Closing while it is still set deletes the file, drops any linked
 * project item and reloads the local database and profiler project lists.
 */
using System;
using DbShell.Driver.Sqlite;
using System.IO;
using log4net;
using System.Reflection;

namespace TeldaVan.Core.ContentModels
{
    public abstract class SqliteDbDocumentModelBase : ChangeSetDocumentViewModel
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected SqliteLocalDatabase _locdb;
        protected ProjectItems.ProjectItemBase _projectItem;

        public bool DeleteOnClose { get; set; }

        /// <summary>
        /// Nothing is written here; saving means keeping the file, so the flag is cleared and
        /// success is returned.
        /// </summary>
        public override bool SaveToFile()
        {
            DeleteOnClose = false;
            return true;
        }

        public override bool IsModified
        {
            get
            {
                return DeleteOnClose;
            }
        }

        public override string HeaderText
        {
            get
            {
                // The project item name takes precedence over the file name.
                if (_projectItem != null)
                    return _projectItem.Name;
                if (_locdb != null)
                    return Path.GetFileName(_locdb.FileName);
                return null;
            }
        }

        public override void Close()
        {
            if (DeleteOnClose && _locdb != null)
            {
                try
                {
                    // If the delete throws, the rest of the try block is skipped, so _locdb and
                    // the project item stay. The error is logged and base.Close still runs.
                    File.Delete(_locdb.FileName);
                    _locdb = null;
                    if (_projectItem != null)
                    {
                        Project.DatabaseProject.Instance.RemoveProjectItem(_projectItem);
                        MainWindow.MainWindowModel.Instance.ReloadProjectItemLists<LocalDb.LocalDbProjectItem>();
                        MainWindow.MainWindowModel.Instance.ReloadProjectItemLists<SqlProfiler.SqlProfilerProjectItem>();
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error deleting SQLite file", ex);
                }
            }

            base.Close();
        }
    }
}
