/*
 * Keeps the completion options in one synchronized settings object shared through Default; each
 * value is stored per user through UserSettingsProvider and read or written through the base class
 * indexer under the property's own name.
 */
using System;
using System.Configuration;
using DbShell.Driver.Common.AbstractDb;

namespace TeldaVan.Core.Settings
{
    /// <summary>
    /// Code completion options of the SQL editor: when the list opens, what commits an entry and how inserted names are written.
    /// </summary>
    [SettingsProvider(typeof(UserSettingsProvider))]
    public sealed class CompletionSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so its settings members can be used from several
        /// threads, and every caller shares this one wrapper.
        /// </summary>
        private static readonly CompletionSettings _default = (CompletionSettings)Synchronized(new CompletionSettings());

        public static CompletionSettings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// When no saved value exists, the default text is converted to the property type, so
        /// "False" leaves completion enabled until the user turns it off.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DisableCompletion
        {
            // The indexer key must equal the property name, or the lookup fails.
            get { return (bool)this["DisableCompletion"]; }
            set { this["DisableCompletion"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool OpenAfterDot
        {
            get { return (bool)this["OpenAfterDot"]; }
            set { this["OpenAfterDot"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool OpenAfterKeyword
        {
            get { return (bool)this["OpenAfterKeyword"]; }
            set { this["OpenAfterKeyword"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool OpenWhenTyping
        {
            get { return (bool)this["OpenWhenTyping"]; }
            set { this["OpenWhenTyping"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool CommitBySpace
        {
            get { return (bool)this["CommitBySpace"]; }
            set { this["CommitBySpace"] = value; }
        }

        /// <summary>
        /// The default is a five-character string: point, comma, semicolon and both parentheses.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue(".,;()")]
        public string CommitCharacters
        {
            get { return (string)this["CommitCharacters"]; }
            set { this["CommitCharacters"] = value; }
        }

        /// <summary>
        /// "StartUpper" is parsed as a member name of CharacterCase2, so renaming that member
        /// breaks the default.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("StartUpper")]
        public CharacterCase2 KeywordCase
        {
            get { return (CharacterCase2)this["KeywordCase"]; }
            set { this["KeywordCase"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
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
    }
}
