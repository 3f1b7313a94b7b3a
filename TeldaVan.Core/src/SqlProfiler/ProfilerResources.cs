/*
 * Reads SQL text embedded as manifest resources in the assembly that defines SqlProfilerViewModel.
 */
using System;
using System.IO;	

namespace TeldaVan.Core.SqlProfiler
{
    public static class ProfilerResources
    {
        /// <summary>
        /// The name is resolved against the "TeldaVan.Core.SqlProfiler." prefix in this assembly; a
        /// missing resource throws InvalidOperationException.
        /// </summary>
        internal static string LoadEmbeddedResource(string name)
        {
            using (var stream = typeof(SqlProfilerViewModel).Assembly.GetManifestResourceStream("TeldaVan.Core.SqlProfiler." + name))
            {
                if (stream == null) throw new InvalidOperationException("Could not find embedded resource");
                using (var strread = new StreamReader(stream))
                {
                    return strread.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Reloads the resource on every access, and OnlineMonitorFastGridModel reads it on each
        /// refresh.
        /// </summary>
        public static string GetProcessesSql
        {
            get
            {
                return LoadEmbeddedResource("processes.sql");
            }
        }
    }
}
