/*
 * Keeps the application-wide recent-projects list and mirrors it into ProjectSettings. The static
 * constructor loads the list once and puts the default project file first. AddToHistory and
 * RemoveFromHistory edit the list and then rewrite the saved copy through UpdateSettings.
 */
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace TeldaVan.Core.Project
{
    public static class ProjectManager
    {
        private static ObservableCollection<ProjectHistoryItem> _projectHistory;
        public static ObservableCollection<ProjectHistoryItem> ProjectHistory
        {
            get { return _projectHistory; }
        }

        static ProjectManager()
        {
            _projectHistory = new ObservableCollection<ProjectHistoryItem>();
            // With no saved history the list starts empty, without even the default project entry.
            if (ProjectSettings.Default.ProjectHistory != null)
            {
                ProjectHistory.Add(new ProjectHistoryItem(Directories.DefaultProjectFile));
                foreach (string item in ProjectSettings.Default.ProjectHistory)
                {
                    if (item == Directories.DefaultProjectFile)
                        continue;
                    ProjectHistory.Add(new ProjectHistoryItem(item));
                }
            }
        }


        public static string DefaultProject
        {
            get
            {
                if (!String.IsNullOrEmpty(ProjectSettings.Default.DefaultProject))
                    return ProjectSettings.Default.DefaultProject;
                return Directories.DefaultProjectFile;
            }
        }

        public static void AddToHistory(string path)
        {
            // The default project file is compared before normalization, and is never added or
            // moved here.
            if (path == Directories.DefaultProjectFile)
                return;
            // Paths are compared case-insensitively with either slash style, and the entry is
            // stored in this lowercase, forward-slash form. A re-added project moves to the end of
            // the list.
            path = path.ToLower().Replace("\\", "/");
            var hst = _projectHistory.FirstOrDefault(h => h.FilePath.ToLower().Replace("\\", "/") == path);
            if (hst != null)
                _projectHistory.Remove(hst);
            _projectHistory.Add(new ProjectHistoryItem(path));
            UpdateSettings();
        }

        public static void RemoveFromHistory(string path)
        {
            if (path == Directories.DefaultProjectFile)
                return;
            path = path.ToLower().Replace("\\", "/");
            var hst = _projectHistory.FirstOrDefault(h => h.FilePath.ToLower().Replace("\\", "/") == path);
            if (hst != null)
                _projectHistory.Remove(hst);
            UpdateSettings();
        }

        private static void UpdateSettings()
        {

            // The saved list is rebuilt from the whole current history each time rather than
            // patched.
            ProjectSettings.Default.ProjectHistory = new System.Collections.Specialized.StringCollection();
            foreach (var item in ProjectHistory)
            {
                if (item.FileName == Directories.DefaultProjectFile)
                    continue;
                ProjectSettings.Default.ProjectHistory.Add(item.FilePath);
            }
            ProjectSettings.Default.Save();
        }
    }
}
