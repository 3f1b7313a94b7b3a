// Stand-in for DbShell's SqlProlog: the "--#" directive lines at the start of a SQL script.
using System;
using System.Collections.Generic;
using System.Text;

namespace DbShell.Driver.Common.Utility
{
	/// <summary>
	/// Directives, one per line at the start of a script (blank lines may come between):
	/// <c>--# view</c> (the script is a portable view), <c>--# sysview</c> (a system view),
	/// <c>--# replace "template" "value"</c> (Preprocess replaces template by value in the script).
	/// </summary>
	public class SqlProlog
	{
		readonly List<KeyValuePair<string, string>> _replaces = new List<KeyValuePair<string, string>>();
		readonly string _body;

		public SqlProlog(string sql)
		{
			var body = new StringBuilder();
			bool inProlog = true;
			foreach (var line in (sql ?? "").Split('\n'))
			{
				var trimmed = line.Trim();
				if (inProlog && trimmed.StartsWith("--#"))
				{
					ParseDirective(trimmed.Substring(3));
					continue;
				}
				if (inProlog && trimmed.Length == 0)
					continue;
				inProlog = false;
				body.Append(line).Append('\n');
			}
			_body = body.Length > 0 ? body.ToString(0, body.Length - 1) : "";
		}

		public bool IsView { get; private set; }
		public bool IsSysView { get; private set; }

		void ParseDirective(string text)
		{
			var args = Tokenize(text);
			if (args.Count == 0)
				return;
			switch (args[0].ToLowerInvariant())
			{
				case "view":
					IsView = true;
					break;
				case "sysview":
					IsSysView = true;
					break;
				case "replace":
					if (args.Count >= 2 && args[1].Length > 0)
						_replaces.Add(new KeyValuePair<string, string>(args[1], args.Count >= 3 ? args[2] : ""));
					break;
			}
		}

		/// <summary>Words and "quoted strings" ("" inside quotes stands for one quote).</summary>
		static List<string> Tokenize(string text)
		{
			var res = new List<string>();
			int i = 0;
			while (i < text.Length)
			{
				if (Char.IsWhiteSpace(text[i]))
				{
					i++;
					continue;
				}
				var sb = new StringBuilder();
				if (text[i] == '"')
				{
					i++;
					while (i < text.Length)
					{
						if (text[i] == '"')
						{
							if (i + 1 < text.Length && text[i + 1] == '"')
							{
								sb.Append('"');
								i += 2;
								continue;
							}
							i++;
							break;
						}
						sb.Append(text[i++]);
					}
				}
				else
				{
					while (i < text.Length && !Char.IsWhiteSpace(text[i]))
						sb.Append(text[i++]);
				}
				res.Add(sb.ToString());
			}
			return res;
		}

		/// <summary>The script without its directive lines, with the replace directives applied.</summary>
		public static string Preprocess(string sql)
		{
			var prolog = new SqlProlog(sql);
			var res = prolog._body;
			foreach (var pair in prolog._replaces)
				res = res.Replace(pair.Key, pair.Value);
			return res;
		}
	}
}
