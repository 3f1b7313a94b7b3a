/*
 * Answers the shared GetKeywords event with uppercased keywords from every module KeywordSet
 * marked UseInDialect. The set is built on first request and cached until ClearKeywords, which
 * ModuleManager calls after re-registering modules. Initialize must run once to hook the event.
 */
using System;
using TeldaVan.Core.DbShellApi;
using DbShell.Driver.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Project
{
	public static class TeldaVanKeywordsProvider
	{
		private static HashSetEx<string> _keywords;
			
		public static void Initialize()
		{
			KeywordsProvider.GetKeywords += KeywordsProvider_GetKeywords;
		}

		static void KeywordsProvider_GetKeywords(GetKeyboardsEventArgs obj)
		{
			if (_keywords == null) {
				_keywords = new HashSetEx<string>();
				foreach (var keywordSet in ModuleManager.Instance.KeywordSets) {
					if (keywordSet.UseInDialect) {
						foreach (var kw in keywordSet.GetKeywords()) {
							_keywords.Add(kw.ToUpperInvariant());
						}
					}
				}
			}
			obj.Keywords = _keywords;
		}

		public static void ClearKeywords()
		{
			_keywords = null;
		}
	}
}
