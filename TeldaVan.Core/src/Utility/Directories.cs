/*
 * Computes fixed paths for per-user data (a folder named SDS under the roaming ApplicationData
 * folder, with projects, auto-install, packages and usagestats subfolders) and for the program's
 * own folder. The static constructor runs before the first use of any member and creates those
 * data folders, so callers can write into them without checking first.
 */
using System;
using System.IO;

namespace TeldaVan.Core.Utility
{
    public static class Directories
    {
        public static string AppDataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SDS"); }
        }

        public static string ProjectsDirectory
        {
            get { return Path.Combine(AppDataDirectory, "projects"); }
        }

        public static string AutoInstallDirectory
        {
            get { return Path.Combine(AppDataDirectory, "auto-install"); }
        }

        public static string PackagesDirectory
        {
            get { return Path.Combine(AppDataDirectory, "packages"); }
        }

        public static string DefaultProjectFile
        {
            get { return Path.Combine(ProjectsDirectory, "default.dbm"); }
        }

        public static string UsageStatsDirectory
        {
            get { return Path.Combine(AppDataDirectory, "usagestats"); }
        }


        public static string ProgramDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string DocsDirectory
        {
            get { return Path.Combine(ProgramDirectory, "Docs"); }
        }

        /// <summary>
        /// Each folder has its own try block, so a failure on one, such as a permission error, is
        /// swallowed and does not stop the rest. DefaultProjectFile and DocsDirectory are not
        /// created here.
        /// </summary>
        private static void CreateDirectories()
        {
            try { Directory.CreateDirectory(AppDataDirectory); }
            catch (Exception) { }
            try { Directory.CreateDirectory(ProjectsDirectory); }
            catch (Exception) { }
            try { Directory.CreateDirectory(AutoInstallDirectory); }
            catch (Exception) { }
            try { Directory.CreateDirectory(PackagesDirectory); }
            catch (Exception) { }
            try { Directory.CreateDirectory(UsageStatsDirectory); }
            catch (Exception) { }
        }

        static Directories()
        {
            CreateDirectories();
        }
    }
}
