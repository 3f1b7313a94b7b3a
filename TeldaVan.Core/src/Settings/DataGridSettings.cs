using System;
using System.Configuration;

namespace TeldaVan.Core.Settings
{
    /// <summary>
    /// Options of the data grid: the copy command chosen on the ribbon (an id such as "with_headers").
    /// </summary>
    [SettingsProvider(typeof(UserSettingsProvider))]
    public sealed class DataGridSettings : ApplicationSettingsBase
    {
        private static readonly DataGridSettings _default = (DataGridSettings)Synchronized(new DataGridSettings());

        public static DataGridSettings Default
        {
            get { return _default; }
        }

        [UserScopedSetting, DefaultSettingValue("with_headers")]
        public string SelectedCopyCommandId
        {
            get { return (string)this["SelectedCopyCommandId"]; }
            set { this["SelectedCopyCommandId"] = value; }
        }
    }
}
