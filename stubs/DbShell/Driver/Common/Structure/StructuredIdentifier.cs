// Stand-in for DbShell's StructuredIdentifier: a dotted path of names ([a].[b].[c]), e.g. a column path or a qualified object name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DbShell.Driver.Common.Structure
{
	public class StructuredIdentifier : IEquatable<StructuredIdentifier>, IComparable<StructuredIdentifier>, IComparable
	{
		readonly string[] _items;

		public StructuredIdentifier(params string[] items)
		{
			_items = items ?? new string[0];
		}

		public StructuredIdentifier(IEnumerable<string> items)
		{
			_items = items.ToArray();
		}

		public IReadOnlyList<string> NameItems => _items;
		public int Count => _items.Length;
		public bool IsEmpty => _items.Length == 0;
		public string First => _items.Length > 0 ? _items[0] : null;
		public string Last => _items.Length > 0 ? _items[_items.Length - 1] : null;
		public StructuredIdentifier WithoutFirst => new StructuredIdentifier(_items.Skip(1));
		public StructuredIdentifier WithoutLast => new StructuredIdentifier(_items.Take(Math.Max(0, _items.Length - 1)));

		public static StructuredIdentifier operator /(StructuredIdentifier id, string name)
		{
			return new StructuredIdentifier((id?._items ?? new string[0]).Concat(new[] { name }));
		}

		/// <summary>Parses [a].[b] (brackets or double quotes, doubled closing quote escapes) and plain a.b; null or empty text gives null.</summary>
		public static StructuredIdentifier Parse(string text)
		{
			if (String.IsNullOrEmpty(text)) return null;
			var items = new List<string>();
			var sb = new StringBuilder();
			int i = 0;
			while (i < text.Length)
			{
				char c = text[i];
				if (c == '[' || c == '"' || c == '`')
				{
					char close = c == '[' ? ']' : c;
					i++;
					while (i < text.Length)
					{
						if (text[i] == close)
						{
							if (i + 1 < text.Length && text[i + 1] == close)
							{
								sb.Append(close);
								i += 2;
								continue;
							}
							i++;
							break;
						}
						sb.Append(text[i++]);
					}
				}
				else if (c == '.')
				{
					items.Add(sb.ToString());
					sb.Clear();
					i++;
				}
				else
				{
					sb.Append(c);
					i++;
				}
			}
			items.Add(sb.ToString());
			return new StructuredIdentifier(items);
		}

		/// <summary>The last two parts: schema and name (a single part has no schema).</summary>
		public NameWithSchema ToNameWithSchema()
		{
			if (_items.Length == 0) return null;
			if (_items.Length == 1) return new NameWithSchema(_items[0]);
			return new NameWithSchema(_items[_items.Length - 2], _items[_items.Length - 1]);
		}

		public override string ToString()
		{
			return String.Join(".", _items.Select(x => "[" + (x ?? "").Replace("]", "]]") + "]"));
		}

		public bool Equals(StructuredIdentifier other)
		{
			return !ReferenceEquals(other, null) && _items.SequenceEqual(other._items);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as StructuredIdentifier);
		}

		public override int GetHashCode()
		{
			int res = 17;
			foreach (var s in _items) res = res * 31 + (s ?? "").GetHashCode();
			return res;
		}

		public static bool operator ==(StructuredIdentifier a, StructuredIdentifier b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(StructuredIdentifier a, StructuredIdentifier b)
		{
			return !(a == b);
		}

		public int CompareTo(StructuredIdentifier other)
		{
			if (ReferenceEquals(other, null)) return 1;
			for (int i = 0; i < Math.Min(Count, other.Count); i++)
			{
				int res = String.Compare(_items[i], other._items[i], StringComparison.OrdinalIgnoreCase);
				if (res != 0) return res;
			}
			return Count.CompareTo(other.Count);
		}

		public int CompareTo(object obj)
		{
			return CompareTo(obj as StructuredIdentifier);
		}
	}
}
