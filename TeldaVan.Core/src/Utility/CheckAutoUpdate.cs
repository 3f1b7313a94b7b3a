using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Installs a new program version. Installers are looked for in the auto-install folder; the
    /// newest one is started and the program closes so that it can be replaced.
    /// </summary>
    public static class CheckAutoUpdate
    {
        /// <summary>
        /// Without a downloaded installer, the download page opens in the browser instead.
        /// </summary>
        public static void InstallNewVersion()
        {
            var folder = new DirectoryInfo(Directories.AutoInstallDirectory);
            var installer = folder.Exists
                ? folder.GetFiles("*.exe").Concat(folder.GetFiles("*.msi")).OrderByDescending(x => x.LastWriteTime).FirstOrDefault()
                : null;
            if (installer == null)
            {
                Process.Start(new ProcessStartInfo(AppInfoEx.HttpWebDownload) { UseShellExecute = true });
                return;
            }
            Process.Start(new ProcessStartInfo(installer.FullName) { UseShellExecute = true });
            if (Application.Current != null)
                Application.Current.Shutdown();
        }
    }
}
