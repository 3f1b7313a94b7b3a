using System;
using System.IO;
using System.Threading;
using log4net;
using TeldaVan.Core;
using TeldaVan.Core.Utility;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Sends an error report that the user agreed to send from the error window: the report (time,
    /// version, run id, the error and the recent log) is written on a background thread to the
    /// "error-reports" folder of the program's data folder, one file per error, where the support
    /// picks it up with the usage statistics.
    /// </summary>
    public static class ErrorSendThread
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ErrorSendThread));

        private static string ReportsDirectory
        {
            get { return Path.Combine(Directories.AppDataDirectory, "error-reports"); }
        }

        public static void SendError(Exception error)
        {
            if (error == null)
                return;
            // The log is read here, on the calling thread, so the report holds the events up to the
            // error and not later ones.
            string report = string.Format("Time: {0:s}\nVersion: {1}\nRun: {2}\n\n{3}\n\nLog:\n{4}",
                DateTime.Now, VersionInfo.Version, FeedbackTool.ExecuteId, error, LimitedMemoryAppender.Instance != null ? LimitedMemoryAppender.GetLogText() : "");
            var thread = new Thread(() => WriteReport(report)) { IsBackground = true, Name = "ErrorSendThread" };
            thread.Start();
        }

        private static void WriteReport(string report)
        {
            try
            {
                Directory.CreateDirectory(ReportsDirectory);
                File.WriteAllText(Path.Combine(ReportsDirectory, "error-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt"), report);
            }
            catch (Exception ex)
            {
                _log.Error("Error report could not be written", ex);
            }
        }
    }
}
