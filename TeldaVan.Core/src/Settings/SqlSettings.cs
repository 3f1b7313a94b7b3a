/*
 * Holds the user's SQL formatting choices in one shared synchronized instance. Each property reads
 * and writes the base indexer under its own name, and falls back to its declared default string
 * when the settings file has no entry for it.
 */
using System;
using System.Configuration;
using DbShell.Driver.Common.AbstractDb;

namespace TeldaVan.Core.Settings
{
    /// <summary>
    /// How generated SQL is formatted: keyword and identifier case, quoting, schema names and indentation.
    /// </summary>
    [SettingsProvider(typeof(UserSettingsProvider))]
    public sealed class SqlSettings : ApplicationSettingsBase
    {
        private static readonly SqlSettings _default = (SqlSettings)Synchronized(new SqlSettings());

        public static SqlSettings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// The nullable converter turns the empty default into null, so no identifier case is set
        /// until one is chosen.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public CharacterCase? IdentifierCase
        {
            get { return (CharacterCase?)this["IdentifierCase"]; }
            set { this["IdentifierCase"] = value; }
        }

        /// <summary>
        /// The default is converted to the enum by member name, so "StartUpper" must stay a member
        /// name of CharacterCase2.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("StartUpper")]
        public CharacterCase2 KeywordCase
        {
            get { return (CharacterCase2)this["KeywordCase"]; }
            set { this["KeywordCase"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool QuoteIdentifiers
        {
            get { return (bool)this["QuoteIdentifiers"]; }
            set { this["QuoteIdentifiers"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool QualifiedNames
        {
            get { return (bool)this["QualifiedNames"]; }
            set { this["QualifiedNames"] = value; }
        }

        /// <summary>
        /// Stored as text and parsed back to int; 4 applies only when nothing is saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("4")]
        public int Indentation
        {
            get { return (int)this["Indentation"]; }
            set { this["Indentation"] = value; }
        }
    }
}
