// Stand-in for DbShell's KeywordsProvider: lets the application supply extra SQL keywords that dialects must quote.
using System;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Common
{
	public class GetKeyboardsEventArgs
	{
		public HashSetEx<string> Keywords { get; set; }
	}

	public static class KeywordsProvider
	{
		public static event Action<GetKeyboardsEventArgs> GetKeywords;

		/// <summary>Asks the subscribers for their keywords (upper case); an empty set when nobody answers.</summary>
		public static HashSetEx<string> QueryKeywords()
		{
			var args = new GetKeyboardsEventArgs();
			GetKeywords?.Invoke(args);
			return args.Keywords ?? new HashSetEx<string>();
		}
	}
}
