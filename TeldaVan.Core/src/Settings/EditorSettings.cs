using System;
using System.Configuration;

namespace TeldaVan.Core.Settings
{
    /// <summary>
    /// Options of the text editors: how often modified documents are saved for recovery.
    /// </summary>
    [SettingsProvider(typeof(UserSettingsProvider))]
    public sealed class EditorSettings : ApplicationSettingsBase
    {
        private static readonly EditorSettings _default = (EditorSettings)Synchronized(new EditorSettings());

        public static EditorSettings Default
        {
            get { return _default; }
        }

        [UserScopedSetting, DefaultSettingValue("00:01:00")]
        public TimeSpan AutoSaveInterval
        {
            get { return (TimeSpan)this["AutoSaveInterval"]; }
            set { this["AutoSaveInterval"] = value; }
        }
    }
}
