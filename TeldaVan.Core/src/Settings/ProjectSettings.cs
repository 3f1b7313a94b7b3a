/*
 * Holds the recently opened projects and the project opened at start in one shared synchronized
 * instance, stored per user through UserSettingsProvider.
 */
using System;
using System.Configuration;

namespace TeldaVan.Core.Settings
{
    /// <summary>
    /// The list of recently opened projects and the project opened at start.
    /// </summary>
    [SettingsProvider(typeof(UserSettingsProvider))]
    public sealed class ProjectSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized gives a thread-safe wrapper, so all callers share one instance.
        /// </summary>
        private static readonly ProjectSettings _default = (ProjectSettings)Synchronized(new ProjectSettings());

        public static ProjectSettings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// No default value is declared, unlike the other settings here.
        /// </summary>
        [UserScopedSetting]
        public System.Collections.Specialized.StringCollection ProjectHistory
        {
            get { return (System.Collections.Specialized.StringCollection)this["ProjectHistory"]; }
            set { this["ProjectHistory"] = value; }
        }

        /// <summary>
        /// With nothing stored, the getter returns the declared empty default.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string DefaultProject
        {
            get { return (string)this["DefaultProject"]; }
            set { this["DefaultProject"] = value; }
        }
    }
}
