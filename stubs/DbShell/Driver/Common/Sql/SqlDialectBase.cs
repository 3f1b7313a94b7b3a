// Stand-in for DbShell's dialect base: identifier quoting, keyword lookup and comment stripping shared by the dialects.
using System;
using System.Collections.Generic;
using System.Text;
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.Common.Sql
{
	public abstract class SqlDialectBase : ISqlDialect
	{
		HashSet<string> _keywords;

		protected SqlDialectBase(IDatabaseFactory factory, string keywords)
		{
			Factory = factory;
			_keywords = new HashSet<string>(keywords.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
		}

		public IDatabaseFactory Factory { get; private set; }
		public abstract Type SpecificTypeEnum { get; }
		public abstract string CommandDelimiter { get; }
		protected abstract char QuoteBegin { get; }
		protected abstract char QuoteEnd { get; }

		/// <summary>A keyword of the dialect, or one the application supplies through KeywordsProvider.</summary>
		public bool IsKeyword(string word)
		{
			return _keywords.Contains(word) || KeywordsProvider.QueryKeywords().Contains(word.ToUpperInvariant());
		}

		public string QuoteIdentifier(string ident)
		{
			return QuoteBegin + ident.Replace(QuoteEnd.ToString(), new string(QuoteEnd, 2)) + QuoteEnd;
		}

		public string QuoteIdentifierIfNecessary(string ident)
		{
			return SqlDumper.MustBeQuoted(ident, this) ? QuoteIdentifier(ident) : ident;
		}

		/// <summary>Removes -- and (nested) /* */ comments outside strings and quoted identifiers; newlines inside block comments are kept.</summary>
		public string StripComments(string sql)
		{
			if (sql == null)
			{
				return null;
			}
			var sb = new StringBuilder(sql.Length);
			int i = 0, n = sql.Length;
			while (i < n)
			{
				char c = sql[i];
				if (c == '\'' || c == '"' || c == QuoteBegin)
				{
					char end = c == QuoteBegin ? QuoteEnd : c;
					int j = i + 1;
					while (j < n)
					{
						if (sql[j] == end)
						{
							if (j + 1 < n && sql[j + 1] == end)
							{
								j += 2;
								continue;
							}
							break;
						}
						j++;
					}
					j = Math.Min(j + 1, n);
					sb.Append(sql, i, j - i);
					i = j;
				}
				else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
				{
					while (i < n && sql[i] != '\n' && sql[i] != '\r')
					{
						i++;
					}
				}
				else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
				{
					int depth = 0;
					while (i < n)
					{
						if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*')
						{
							depth++;
							i += 2;
						}
						else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/')
						{
							i += 2;
							if (--depth == 0)
							{
								break;
							}
						}
						else
						{
							if (sql[i] == '\n')
							{
								sb.Append('\n');
							}
							i++;
						}
					}
				}
				else
				{
					sb.Append(c);
					i++;
				}
			}
			return sb.ToString();
		}
	}
}
