// Stand-in for DbShell's SqlEditorInfoTool: reads the editor data (e.g. a RelatedDataSync XML) embedded in generated SQL.
using System;

namespace DbShell.Driver.Common.Utility
{
	/// <summary>
	/// Editor info is embedded in SQL as a block comment: <c>/*EDITOR-INFO</c> newline, the info text, newline <c>EDITOR-INFO*/</c>.
	/// Inside the info text "*/" is written as "*\/".
	/// </summary>
	public static class SqlEditorInfoTool
	{
		const string Begin = "/*EDITOR-INFO";
		const string End = "EDITOR-INFO*/";

		/// <summary>The comment that embeds info in SQL (for the writers of generated SQL).</summary>
		public static string WrapEditorInfo(string info)
		{
			return Begin + "\n" + info.Replace("*/", "*\\/") + "\n" + End + "\n";
		}

		/// <summary>The embedded info text, or null when the SQL has none.</summary>
		public static string ExtractEditorInfo(string sql)
		{
			if (sql == null)
				return null;
			int begin = sql.IndexOf(Begin, StringComparison.Ordinal);
			if (begin < 0)
				return null;
			begin += Begin.Length;
			int end = sql.IndexOf(End, begin, StringComparison.Ordinal);
			if (end < 0)
				return null;
			return sql.Substring(begin, end - begin).Trim('\r', '\n').Replace("*\\/", "*/");
		}
	}
}
