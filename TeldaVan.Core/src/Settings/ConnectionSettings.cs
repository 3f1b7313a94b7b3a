/*
 * Keeps the connection options in one synchronized, per-user settings object shared through
 * Default; both values are TimeSpans built from hh:mm:ss default text.
 */
using System;
using System.Configuration;

namespace TeldaVan.Core.Settings
{
    /// <summary>
    /// Options of database connections: command timeout and how often the structure is checked for changes.
    /// </summary>
    [SettingsProvider(typeof(UserSettingsProvider))]
    public sealed class ConnectionSettings : ApplicationSettingsBase
    {
        private static readonly ConnectionSettings _default = (ConnectionSettings)Synchronized(new ConnectionSettings());

        public static ConnectionSettings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// The default is 30 minutes, and the cast works because the stored value is converted to
        /// TimeSpan from this text.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("00:30:00")]
        public TimeSpan CommandTimeout
        {
            get { return (TimeSpan)this["CommandTimeout"]; }
            set { this["CommandTimeout"] = value; }
        }

        /// <summary>
        /// The default gives 30 seconds between checks.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("00:00:30")]
        public TimeSpan UpdateCheckInterval
        {
            get { return (TimeSpan)this["UpdateCheckInterval"]; }
            set { this["UpdateCheckInterval"] = value; }
        }
    }
}
