using System;
using System.Reflection;

namespace TeldaVan.Core
{
    /// <summary>
    /// Version of the running program, read from this assembly: Version is major.minor.build, a
    /// build is a beta when its informational version says so (such as "1.2.0-beta"), and the
    /// revision is the source revision after "+" in the informational version, when there is one.
    /// </summary>
    public static class VersionInfo
    {
        private static readonly Assembly _assembly = typeof(VersionInfo).Assembly;

        private static string InformationalVersion
        {
            get
            {
                var attr = _assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                return attr != null ? attr.InformationalVersion : "";
            }
        }

        public static string Version
        {
            get { return _assembly.GetName().Version.ToString(3); }
        }

        public static bool IsBeta
        {
            get { return InformationalVersion.IndexOf("beta", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        /// <summary>
        /// The time the assembly file was written, in local time.
        /// </summary>
        public static DateTime BuildAt
        {
            get
            {
                string location = _assembly.Location;
                return String.IsNullOrEmpty(location) ? System.IO.Directory.GetLastWriteTime(AppContext.BaseDirectory) : System.IO.File.GetLastWriteTime(location);
            }
        }

        public static string SVN_REVISION
        {
            get
            {
                string info = InformationalVersion;
                int plus = info.IndexOf('+');
                return plus >= 0 ? info.Substring(plus + 1) : "";
            }
        }
    }
}
