// Stand-in for DbShell's SQL parsing service and its token stream: a tokenizer of SQL text for the editor's code completion.
using System;
using System.Collections.Generic;
using System.IO;

namespace DbShell.Driver.Common.AbstractDb
{
	public enum SqlTokenType
	{
		Whitespace,
		Comment,
		/// <summary>Word: a name or a keyword (tell them apart with the dialect's IsKeyword).</summary>
		Identifier,
		/// <summary>[name], "name" or `name`; Name holds the unquoted text.</summary>
		QuotedIdentifier,
		/// <summary>@name, @@name, :name, $name or ?.</summary>
		Variable,
		String,
		Number,
		Dot,
		Comma,
		LeftParen,
		RightParen,
		Semicolon,
		Operator,
	}

	public class SqlToken
	{
		public SqlTokenType Type { get; set; }
		/// <summary>Text as written.</summary>
		public string Text { get; set; }
		/// <summary>Zero-based line and column of the first character.</summary>
		public int Line { get; set; }
		public int Column { get; set; }
		/// <summary>Whitespace and comments: not part of the statement's grammar.</summary>
		public bool IsHidden => Type == SqlTokenType.Whitespace || Type == SqlTokenType.Comment;

		/// <summary>Identifier without quotes ("[a]]b]" -> "a]b").</summary>
		public string Name
		{
			get
			{
				if (Type != SqlTokenType.QuotedIdentifier || Text.Length < 2) return Text;
				char end = Text[Text.Length - 1];
				return Text.Substring(1, Text.Length - 2).Replace(new string(end, 2), end.ToString());
			}
		}

		public override string ToString()
		{
			return Type + " " + Text;
		}
	}

	/// <summary>All tokens of a text in order, whitespace and comments included.</summary>
	public class SqlTokenStream : List<SqlToken>
	{
	}

	public interface ISqlParsingService
	{
		SqlTokenStream GetAntlrTokenStream(TextReader reader);
	}

	/// <summary>Splits SQL into tokens; quotes and comments follow SQL Server and SQLite rules.</summary>
	public class SqlParsingService : ISqlParsingService
	{
		public SqlTokenStream GetAntlrTokenStream(TextReader reader)
		{
			return Tokenize(reader.ReadToEnd());
		}

		public static SqlTokenStream Tokenize(string s)
		{
			var res = new SqlTokenStream();
			int i = 0, n = s.Length, line = 0, lineStart = 0;
			while (i < n)
			{
				int start = i;
				char c = s[i];
				char next = i + 1 < n ? s[i + 1] : '\0';
				SqlTokenType type;
				if (Char.IsWhiteSpace(c))
				{
					while (i < n && Char.IsWhiteSpace(s[i])) i++;
					type = SqlTokenType.Whitespace;
				}
				else if (c == '-' && next == '-')
				{
					while (i < n && s[i] != '\n' && s[i] != '\r') i++;
					type = SqlTokenType.Comment;
				}
				else if (c == '/' && next == '*')
				{
					int depth = 0;
					while (i < n)
					{
						if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
						else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { i += 2; if (--depth == 0) break; }
						else i++;
					}
					type = SqlTokenType.Comment;
				}
				else if (c == '\'' || ((c == 'N' || c == 'n' || c == 'X' || c == 'x') && next == '\''))
				{
					if (c != '\'') i++;
					i = SkipQuoted(s, i, '\'');
					type = SqlTokenType.String;
				}
				else if (c == '[' || c == '"' || c == '`')
				{
					i = SkipQuoted(s, i, c == '[' ? ']' : c);
					type = SqlTokenType.QuotedIdentifier;
				}
				else if (Char.IsDigit(c) || (c == '.' && Char.IsDigit(next)))
				{
					if (c == '0' && (next == 'x' || next == 'X'))
					{
						i += 2;
						while (i < n && Uri.IsHexDigit(s[i])) i++;
					}
					else
					{
						while (i < n && (Char.IsDigit(s[i]) || s[i] == '.')) i++;
						if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (Char.IsDigit(s[i + 1]) || ((s[i + 1] == '+' || s[i + 1] == '-') && i + 2 < n && Char.IsDigit(s[i + 2]))))
						{
							i += 2;
							while (i < n && Char.IsDigit(s[i])) i++;
						}
					}
					type = SqlTokenType.Number;
				}
				else if (IsWordChar(c) && !Char.IsDigit(c))
				{
					while (i < n && IsWordChar(s[i])) i++;
					type = SqlTokenType.Identifier;
				}
				else if ((c == '@' || c == ':' || c == '$') && i + 1 < n && (IsWordChar(next) || next == '@'))
				{
					i++;
					while (i < n && (IsWordChar(s[i]) || s[i] == '@')) i++;
					type = SqlTokenType.Variable;
				}
				else
				{
					i++;
					switch (c)
					{
						case '.': type = SqlTokenType.Dot; break;
						case ',': type = SqlTokenType.Comma; break;
						case '(': type = SqlTokenType.LeftParen; break;
						case ')': type = SqlTokenType.RightParen; break;
						case ';': type = SqlTokenType.Semicolon; break;
						case '?': type = SqlTokenType.Variable; break;
						default:
							type = SqlTokenType.Operator;
							// two-character operators: <=, >=, <>, !=, ||, ==, <<, >>
							if (i < n && "<>!=|".IndexOf(c) >= 0 && "=<>|".IndexOf(s[i]) >= 0 && !(c == '>' && s[i] == '<')) i++;
							break;
					}
				}
				res.Add(new SqlToken { Type = type, Text = s.Substring(start, i - start), Line = line, Column = start - lineStart });
				for (int j = start; j < i; j++)
				{
					if (s[j] == '\n' || (s[j] == '\r' && (j + 1 >= n || s[j + 1] != '\n')))
					{
						line++;
						lineStart = j + 1;
					}
				}
			}
			return res;
		}

		static bool IsWordChar(char c)
		{
			return Char.IsLetterOrDigit(c) || c == '_' || c == '#';
		}

		/// <summary>Index after the closing quote (a doubled quote is part of the text); the end of the text when unclosed.</summary>
		static int SkipQuoted(string s, int i, char end)
		{
			i++;
			while (i < s.Length)
			{
				if (s[i] == end)
				{
					if (i + 1 < s.Length && s[i + 1] == end)
					{
						i += 2;
						continue;
					}
					return i + 1;
				}
				i++;
			}
			return i;
		}
	}
}
