/*
 * Exposes three user-scoped on/off options through one shared synchronized instance. Each property
 * reads and writes the base indexer under its own name, and the provider attribute stores the
 * values in the user's settings file.
 */
using System;
using System.Configuration;

namespace TeldaVan.Core.Settings
{
    /// <summary>
    /// General application options, kept in the user's settings file (UserSettingsProvider).
    /// </summary>
    [SettingsProvider(typeof(UserSettingsProvider))]
    public sealed class GeneralSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so its indexer can be used from several threads, and
        /// every caller shares this single object.
        /// </summary>
        private static readonly GeneralSettings _default = (GeneralSettings)Synchronized(new GeneralSettings());

        public static GeneralSettings Default
        {
            get { return _default; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AllowUploadStats
        {
            get { return (bool)this["AllowUploadStats"]; }
            set { this["AllowUploadStats"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AllowSendErrorReports
        {
            get { return (bool)this["AllowSendErrorReports"]; }
            set { this["AllowSendErrorReports"] = value; }
        }

        /// <summary>
        /// "False" is parsed into the bool only when the settings file holds no value for this
        /// name.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool OpenMainWindowOnStartup
        {
            get { return (bool)this["OpenMainWindowOnStartup"]; }
            set { this["OpenMainWindowOnStartup"] = value; }
        }
    }
}
