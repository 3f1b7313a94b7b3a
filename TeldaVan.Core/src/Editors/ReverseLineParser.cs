using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.AbstractDb;

namespace TeldaVan.Core.Editors
{
	/// <summary>
	/// A dotted name as written before the caret, e.g. "dbo.orders" or "o"; Parts are unquoted.
	/// </summary>
	public class DepsName
	{
		public List<string> Parts = new List<string>();
		public string Text;

		public string Name
		{
			get { return Parts.LastOrDefault(); }
		}

		public string Schema
		{
			get { return Parts.Count > 1 ? Parts[Parts.Count - 2] : null; }
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Reads one line backwards from a position. m_pos starts at the caret column, so Current is
	/// the character after the caret ('\0' beyond the line) until ConsumeChar steps back.
	/// </summary>
	public class ReverseLineParser
	{
		public ISqlDialect m_dialect;
		public string m_line;
		public int m_pos;

		public bool AreData
		{
			get { return m_pos >= 0; }
		}

		public char Current
		{
			get { return m_pos >= 0 && m_pos < m_line.Length ? m_line[m_pos] : '\0'; }
		}

		public void ConsumeChar()
		{
			if (m_pos >= 0)
				m_pos--;
		}

		static bool IsNameChar(char ch)
		{
			return Char.IsLetterOrDigit(ch) || ch == '_' || ch == '#' || ch == '$';
		}

		/// <summary>
		/// Steps back over the current character and then over any whitespace.
		/// </summary>
		public void JumpWhite()
		{
			do
			{
				ConsumeChar();
			} while (AreData && Char.IsWhiteSpace(Current));
		}

		/// <summary>
		/// Reads the word ending at the current character and stops before it; null when the current
		/// character is no part of a word. "sel|" with the current character at 'l' gives "sel".
		/// </summary>
		public string PartiallyWrittenName()
		{
			int end = m_pos;
			while (AreData && IsNameChar(Current))
				ConsumeChar();
			if (end == m_pos)
				return null;
			return m_line.Substring(m_pos + 1, end - m_pos);
		}

		/// <summary>
		/// True when the text up to and including the current character ends with postfix.
		/// </summary>
		public bool EndsWith(string postfix)
		{
			if (m_pos < 0 || m_pos >= m_line.Length)
				return false;
			return m_line.Substring(0, m_pos + 1).EndsWith(postfix, StringComparison.Ordinal);
		}

		/// <summary>
		/// Reads one name component ending at the current character: a word or a quoted name
		/// ([a b], "a b", `a b`). Returns its unquoted text, or null.
		/// </summary>
		string ParseComponent()
		{
			char close = Current;
			char open = close == ']' ? '[' : close;
			if (close == ']' || close == '"' || close == '`')
			{
				int end = m_pos;
				ConsumeChar();
				while (AreData && Current != open)
					ConsumeChar();
				if (!AreData)
					return null;
				var text = m_line.Substring(m_pos + 1, end - m_pos - 1);
				ConsumeChar();
				return text;
			}
			return PartiallyWrittenName();
		}

		/// <summary>
		/// The qualifier before the word at the caret: "select o.na|" gives "o", "dbo.ord|" gives
		/// "dbo", and a word without a dot before it gives null.
		/// </summary>
		public DepsName ParseName()
		{
			ConsumeChar();
			PartiallyWrittenName();
			if (Current != '.')
				return null;
			var res = new DepsName();
			int end = m_pos;
			while (Current == '.')
			{
				ConsumeChar();
				var part = ParseComponent();
				if (part == null)
					break;
				res.Parts.Insert(0, part);
			}
			if (res.Parts.Count == 0)
				return null;
			res.Text = m_line.Substring(m_pos + 1, end - m_pos - 1);
			return res;
		}
	}
}
