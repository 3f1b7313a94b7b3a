// Stand-in for DbShell's StringTool: small string helpers used by the program.
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DbShell.Driver.Common.Utility
{
	public static class StringTool
	{
		public static bool IsEmpty(string value)
		{
			return String.IsNullOrEmpty(value);
		}

		/// <summary>Joins the non-empty parts, one per line.</summary>
		public static string JoinLines(params string[] lines)
		{
			return String.Join("\n", lines.Where(x => !String.IsNullOrEmpty(x)));
		}

		/// <summary>"LastWeek" -> "Last Week", or "Last week" when lowerNextWords is set.</summary>
		public static string DisplayNameFromCamelCase(string name, bool lowerNextWords)
		{
			if (String.IsNullOrEmpty(name))
				return name;
			var sb = new StringBuilder();
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				bool wordStart = i > 0 && Char.IsUpper(c) && (Char.IsLower(name[i - 1]) || (i + 1 < name.Length && Char.IsLower(name[i + 1]) && Char.IsUpper(name[i - 1])));
				if (wordStart)
				{
					sb.Append(' ');
					// an acronym (next char not lower) keeps its case
					if (lowerNextWords && (i + 1 >= name.Length || Char.IsLower(name[i + 1])))
						c = Char.ToLowerInvariant(c);
				}
				sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>Full date and time, fractions of a second only when present: 2020-03-05 14:07:09.5</summary>
		public static string DateTimeToStringExact(DateTime value)
		{
			return value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
		}

		/// <summary>Integer value of the text, or null when it is empty or not a number.</summary>
		public static int? ParseNullableInt(this string value)
		{
			int res;
			if (Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out res))
				return res;
			return null;
		}

		/// <summary>Date and time to minutes: 2020-03-05 14:07</summary>
		public static string DateTimeToStringMinutes(DateTime value)
		{
			return value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
		}
	}
}
