/*
 * One entry of the recent-projects list, identified by its file path.
 */
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Project
{
    public class ProjectHistoryItem: ViewModelBase
    {
        public ProjectHistoryItem(string path)
        {
            FilePath = path;
        }

        public bool IsDefaultProject
        {
            get { return FilePath == Directories.DefaultProjectFile; }
        }

        public string FileName
        {
            get { return System.IO.Path.GetFileName(FilePath); }
        }

        public string FilePath
        {
            get;
            private set;
        }

        public bool OpenAutomatically
        {
            // When no default is configured, this is true for the default project file, because
            // ProjectManager.DefaultProject falls back to it.
            get { return FilePath == ProjectManager.DefaultProject; }
            set
            {
                // Setting false clears the configured default, whichever project held it. Every
                // history entry is then notified, because the change can flip another entry.
                ProjectSettings.Default.DefaultProject = value ? FilePath : null;
                ProjectSettings.Default.Save();
                foreach (var ph in ProjectManager.ProjectHistory)
                {
                    ph.NotifyChanged("OpenAutomatically");
                }
            }
        }
    }
}
