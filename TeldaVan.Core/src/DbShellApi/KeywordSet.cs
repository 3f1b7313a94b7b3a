/*
 * Holds a newline-separated keyword list with flags for highlighting, completion and dialect use.
 * Running it registers it with the module manager. GetKeywords parses the list once and caches it.
 */
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using System;
using System.Collections.Generic;
using System.Windows.Markup;

namespace TeldaVan.Core.DbShellApi
{
    [ContentProperty("Keywords")]
    public class KeywordSet : RunnableBase, TeldaVan.Core.DbShellApi.Utility.IAddonHolder
    {
        /// <summary>
        /// Parsed keywords, built on the first GetKeywords call, so later changes to Keywords are
        /// not seen.
        /// </summary>
        List<string> _keywords;

        protected override void DoRun(IShellContext context)
        {
            ModuleManager.Instance.Add(this);
        }

        /// <summary>
        /// Returns the cached list itself, sorted in place with the default culture-sensitive
        /// comparer on every call, so all callers share one instance. Lines are trimmed, blanks
        /// skipped and duplicates kept; for example "b\r\n\na" gives [a, b].
        /// </summary>
        public List<string> GetKeywords()
        {
            if (_keywords == null)
            {
                _keywords = new List<string>();
                if (!String.IsNullOrEmpty(Keywords))
                {
                    foreach (var irec in Keywords.Split('\n'))
                    {
                        string nrec = irec.Trim();
                        if (String.IsNullOrEmpty(nrec))
                        {
                            continue;
                        }
                        _keywords.Add(nrec);
                    }
                }
            }
            _keywords.Sort();
            return _keywords;
        }

        [DbShell.Driver.Common.Utility.XamlProperty]
        public string Keywords { get; set; }

        [DbShell.Driver.Common.Utility.XamlProperty]
        public string Color { get; set; }

        [DbShell.Driver.Common.Utility.XamlProperty]
        public bool UseInHighlighting { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public bool UseInCompletion { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public double CompletionPriority { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public bool UseInDialect { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public bool IsSystemVariable { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public string AddonId { get; set; }
    }
}
