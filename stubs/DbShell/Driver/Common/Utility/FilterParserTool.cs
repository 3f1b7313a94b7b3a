// Stand-in for DbShell's FilterParserTool: parses the filter texts typed into grids, searches and designers into DML framework conditions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.DmlFramework;

namespace DbShell.Driver.Common.Utility
{
	/// <summary>How the lines of a filter edited as a value list become a filter (the first line of such a filter names it).</summary>
	public enum FilterLineTransformation
	{
		/// <summary>
		/// Turns filter text into a tree of DML framework conditions on one column expression.
		/// ParseFilterExpression maps the column's DbTypeBase to an ExpressionType and returns null
		/// for blank text or when the nested Parser throws FormatException. A first line of # and a
		/// FilterLineTransformation name makes each later nonblank line one value of that
		/// transformation. Otherwise lines are ORed, items split at , or ; are ORed unless all are
		/// negative (then ANDed), and pieces within an item are ANDed. Date texts become half-open
		/// periods from ParseDateRange, with relative words counted from DateTime.Today and weeks
		/// starting on Monday.
		/// </summary>
		Custom,
		Equals,
		NotEquals,
		Contains,
		NotContains,
		BeginsWith,
		EndsWith,
		NotEmpty,
	}

	/// <summary>
	/// Filter syntax: lines (and items separated by , or ;) are alternatives (all negated items: all must hold).
	/// Item: NULL, NOT NULL, !item or NOT item, operators = &lt;&gt; != &gt; &gt;= &lt; &lt;= with a value, a..b ranges (1-5 for numbers),
	/// 'quoted' or "quoted" texts, [identifiers] and @params; plain text matches a substring (* and ? are wildcards);
	/// dates: 2020, 2020-05, 2020-05-03 [10:30[:15]], 3.5.2020, today, yesterday, tomorrow, this/last/next week|month|year.
	/// </summary>
	public class FilterParserTool
	{
		protected FilterParserTool()
		{
		}

		public enum ExpressionType
		{
			NotSet,
			Invalid,
			String,
			Number,
			DateTime,
			Logical,
			Numeric = Number,
			Int = Number,
			Text = String,
		}

		const string TransformPrefix = "#";

		public static ExpressionType GetExpressionType(DbTypeBase type)
		{
			if (type == null || type is DbTypeString || type is DbTypeGuid) return ExpressionType.String;
			if (type is DbTypeInt || type is DbTypeNumeric || type is DbTypeFloat) return ExpressionType.Number;
			if (type is DbTypeDatetime) return ExpressionType.DateTime;
			if (type is DbTypeLogical) return ExpressionType.Logical;
			return ExpressionType.Invalid;
		}

		/// <summary>Filter text that matches exactly the given value (the type is optional).</summary>
		public static string GetValueTestExpression(object value, DbTypeBase type)
		{
			if (value == null || value is DBNull) return "NULL";
			if (value is bool b) return b ? "=1" : "=0";
			if (value is DateTime dt) return "=" + dt.ToString(dt.Millisecond != 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			if (value is byte || value is short || value is int || value is long || value is decimal || value is double || value is float
				|| value is sbyte || value is ushort || value is uint || value is ulong)
			{
				return "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			return "=\"" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("\"", "\"\"") + "\"";
		}

		/// <summary>Filter whose first line names the transformation and whose other lines are the values.</summary>
		public static string GetTrasformExpression(FilterLineTransformation op, string text)
		{
			if (op == FilterLineTransformation.Custom) return text;
			return TransformPrefix + op + "\n" + (text ?? "");
		}

		public static FilterLineTransformation GetExpressionTransformation(string expression)
		{
			if (String.IsNullOrEmpty(expression) || !expression.StartsWith(TransformPrefix)) return FilterLineTransformation.Custom;
			var first = expression.Split('\n')[0].Trim().Substring(TransformPrefix.Length);
			FilterLineTransformation res;
			if (Enum.TryParse(first, false, out res) && Enum.IsDefined(typeof(FilterLineTransformation), res)) return res;
			return FilterLineTransformation.Custom;
		}

		public static DmlfConditionBase ParseFilterExpression(DbTypeBase type, DmlfExpression columnValue, string expression)
		{
			return ParseFilterExpression(GetExpressionType(type), columnValue, expression);
		}

		/// <summary>Condition on columnValue, or null when the text is empty or can't be parsed.</summary>
		public static DmlfConditionBase ParseFilterExpression(ExpressionType type, DmlfExpression columnValue, string expression)
		{
			if (String.IsNullOrWhiteSpace(expression)) return null;
			if (type == ExpressionType.NotSet) type = ExpressionType.String;
			var parser = new Parser { Type = type, Column = columnValue };
			try
			{
				return parser.ParseAll(expression);
			}
			catch (FormatException)
			{
				return null;
			}
		}

		class Parser
		{
			public ExpressionType Type;
			public DmlfExpression Column;

			public DmlfConditionBase ParseAll(string expression)
			{
				var lines = expression.Split('\n').Select(x => x.TrimEnd('\r')).ToList();
				var op = GetExpressionTransformation(expression);
				if (op != FilterLineTransformation.Custom) return Transform(op, lines.Skip(1).Where(x => x.Trim() != "").ToList());

				var conds = new List<DmlfConditionBase>();
				foreach (var line in lines.Where(x => x.Trim() != ""))
				{
					conds.Add(ParseLine(line.Trim()));
				}
				return Combine(conds, false);
			}

			static DmlfConditionBase Combine(List<DmlfConditionBase> conds, bool and)
			{
				if (conds.Count == 0) throw new FormatException();
				if (conds.Count == 1) return conds[0];
				DmlfCompoudCondition res = and ? new DmlfAndCondition() : new DmlfOrCondition();
				res.Conditions.AddRange(conds);
				return res;
			}

			DmlfConditionBase Transform(FilterLineTransformation op, List<string> values)
			{
				var conds = new List<DmlfConditionBase>();
				bool and = op == FilterLineTransformation.NotEquals || op == FilterLineTransformation.NotContains;
				foreach (var v in values)
				{
					switch (op)
					{
						case FilterLineTransformation.Equals:
							conds.Add(Compare("=", TypedValue(v.Trim())));
							break;
						case FilterLineTransformation.NotEquals:
							conds.Add(Compare("<>", TypedValue(v.Trim())));
							break;
						case FilterLineTransformation.Contains:
							conds.Add(Like("%" + v + "%", false));
							break;
						case FilterLineTransformation.NotContains:
							conds.Add(Like("%" + v + "%", true));
							break;
						case FilterLineTransformation.BeginsWith:
							conds.Add(Like(v + "%", false));
							break;
						case FilterLineTransformation.EndsWith:
							conds.Add(Like("%" + v, false));
							break;
						case FilterLineTransformation.NotEmpty:
							conds.Add(ParseLine(v.Trim()));
							break;
					}
				}
				return Combine(conds, and);
			}

			DmlfConditionBase Like(string pattern, bool negate)
			{
				var right = new DmlfStringExpression { Value = pattern };
				if (negate) return new DmlfNotLikeCondition { LeftExpr = Column, RightExpr = right };
				return new DmlfLikeCondition { LeftExpr = Column, RightExpr = right };
			}

			/// <summary>Splits by , and ; outside quotes, brackets and parentheses.</summary>
			static List<string> SplitItems(string line)
			{
				var res = new List<string>();
				var sb = new StringBuilder();
				char quote = '\0';
				int depth = 0;
				foreach (char c in line)
				{
					if (quote != '\0')
					{
						if (c == quote) quote = '\0';
					}
					else if (c == '\'' || c == '"') quote = c;
					else if (c == '[') quote = ']';
					else if (c == '(') depth++;
					else if (c == ')') depth--;
					else if ((c == ',' || c == ';') && depth <= 0)
					{
						res.Add(sb.ToString());
						sb.Clear();
						continue;
					}
					sb.Append(c);
				}
				res.Add(sb.ToString());
				return res.Select(x => x.Trim()).Where(x => x != "").ToList();
			}

			DmlfConditionBase ParseLine(string line)
			{
				var items = SplitItems(line);
				var conds = items.Select(x => Combine(SplitConditions(x).Select(ParseItem).ToList(), true)).ToList();
				return Combine(conds, conds.All(x => x is DmlfNotCondition || x is DmlfNotEqualCondition || x is DmlfNotLikeCondition || x is DmlfIsNotNullCondition));
			}

			/// <summary>
			/// Splits an item into conditions joined by AND (e.g. "&gt;=A &lt;=B", "abc* *xyz"): at spaces outside quotes and brackets,
			/// before an operator or ! (and, for texts, around * patterns and quoted values), never after a lone operator or NOT.
			/// </summary>
			List<string> SplitConditions(string item)
			{
				// pieces between spaces, as [start, end) in item
				var pieces = new List<int[]>();
				char quote = '\0';
				int start = -1;
				for (int i = 0; i <= item.Length; i++)
				{
					char c = i < item.Length ? item[i] : ' ';
					if (quote == '\0' && Char.IsWhiteSpace(c))
					{
						if (start >= 0) pieces.Add(new[] { start, i });
						start = -1;
						continue;
					}
					if (start < 0) start = i;
					if (quote != '\0')
					{
						if (c == quote) quote = '\0';
					}
					else if (c == '\'' || c == '"') quote = c;
					else if (c == '[') quote = ']';
				}
				if (start >= 0) pieces.Add(new[] { start, item.Length });
				var groups = new List<int[]>();
				foreach (var piece in pieces)
				{
					var last = groups.Count > 0 ? groups[groups.Count - 1] : null;
					string prev = last != null ? item.Substring(last[0], last[1] - last[0]) : null;
					char first = item[piece[0]];
					bool lone = prev == null || prev.Trim('=', '<', '>', '!') == "" || prev.Equals("NOT", StringComparison.OrdinalIgnoreCase);
					bool split = "=<>!".IndexOf(first) >= 0
						|| (Type == ExpressionType.String && !lone && (first == '*' || prev.EndsWith("*") || prev.EndsWith("\"") || prev.EndsWith("'")));
					if (lone && last != null || !split && last != null) last[1] = piece[1];
					else groups.Add(new[] { piece[0], piece[1] });
				}
				return groups.Select(g => item.Substring(g[0], g[1] - g[0])).ToList();
			}

			static readonly string[] Operators = { "<>", "!=", ">=", "<=", "=", ">", "<" };

			DmlfConditionBase ParseItem(string item)
			{
				var upper = item.ToUpperInvariant();
				if (upper == "NULL") return new DmlfIsNullCondition { Expr = Column };
				if (upper == "NOT NULL" || upper == "!NULL") return new DmlfIsNotNullCondition { Expr = Column };
				if (item.StartsWith("!") && !item.StartsWith("!=")) return new DmlfNotCondition { Expr = ParseItem(item.Substring(1).Trim()) };
				if (upper.StartsWith("NOT ")) return new DmlfNotCondition { Expr = ParseItem(item.Substring(4).Trim()) };

				foreach (var op in Operators)
				{
					if (item.StartsWith(op))
					{
						var operand = item.Substring(op.Length).Trim();
						DateTime start, end;
						if (Type == ExpressionType.DateTime && !IsQuotedOrIdent(operand) && ParseDateRange(operand, out start, out end))
						{
							return DateCompare(op, start, end);
						}
						if (operand == "" && Type != ExpressionType.String) throw new FormatException();
						return Compare(op, Operand(operand));
					}
				}

				int dots = item.IndexOf("..", StringComparison.Ordinal);
				if (dots > 0 && !IsQuoted(item)) return Range(item.Substring(0, dots).Trim(), item.Substring(dots + 2).Trim());
				if (Type == ExpressionType.Number)
				{
					var m = Regex.Match(item, @"^(-?\d+(?:\.\d+)?)\s*-\s*(-?\d+(?:\.\d+)?)$");
					if (m.Success) return Range(m.Groups[1].Value, m.Groups[2].Value);
				}

				switch (Type)
				{
					case ExpressionType.String:
						if (IsQuotedOrIdent(item)) return Compare("=", Operand(item));
						if (item.Contains("*") || item.Contains("?")) return Like(item.Replace('*', '%').Replace('?', '_'), false);
						return Like("%" + item + "%", false);
					case ExpressionType.DateTime:
						{
							DateTime start, end;
							if (!IsQuotedOrIdent(item) && ParseDateRange(item, out start, out end)) return DateCompare("=", start, end);
							return Compare("=", Operand(item));
						}
					default:
						return Compare("=", Operand(item));
				}
			}

			DmlfConditionBase Range(string lo, string hi)
			{
				DateTime s1, e1, s2, e2;
				if (Type == ExpressionType.DateTime && ParseDateRange(lo, out s1, out e1) && ParseDateRange(hi, out s2, out e2))
				{
					var and = new DmlfAndCondition();
					and.Conditions.Add(new DmlfGreaterEqualCondition { LeftExpr = Column, RightExpr = Literal(s1) });
					and.Conditions.Add(new DmlfLessCondition { LeftExpr = Column, RightExpr = Literal(e2) });
					return and;
				}
				return new DmlfBetweenCondition { Expr = Column, LowerBound = Operand(lo), UpperBound = Operand(hi) };
			}

			DmlfConditionBase Compare(string op, DmlfExpression right)
			{
				switch (op)
				{
					case "=": return new DmlfEqualCondition { LeftExpr = Column, RightExpr = right };
					case "<>":
					case "!=": return new DmlfNotEqualCondition { LeftExpr = Column, RightExpr = right };
					case ">": return new DmlfGreaterCondition { LeftExpr = Column, RightExpr = right };
					case ">=": return new DmlfGreaterEqualCondition { LeftExpr = Column, RightExpr = right };
					case "<": return new DmlfLessCondition { LeftExpr = Column, RightExpr = right };
					case "<=": return new DmlfLessEqualCondition { LeftExpr = Column, RightExpr = right };
				}
				throw new FormatException();
			}

			/// <summary>Comparison with a period [start, end).</summary>
			DmlfConditionBase DateCompare(string op, DateTime start, DateTime end)
			{
				switch (op)
				{
					case "=":
						{
							var and = new DmlfAndCondition();
							and.Conditions.Add(new DmlfGreaterEqualCondition { LeftExpr = Column, RightExpr = Literal(start) });
							and.Conditions.Add(new DmlfLessCondition { LeftExpr = Column, RightExpr = Literal(end) });
							return and;
						}
					case "<>":
					case "!=":
						{
							var or = new DmlfOrCondition();
							or.Conditions.Add(new DmlfLessCondition { LeftExpr = Column, RightExpr = Literal(start) });
							or.Conditions.Add(new DmlfGreaterEqualCondition { LeftExpr = Column, RightExpr = Literal(end) });
							return or;
						}
					case ">": return new DmlfGreaterEqualCondition { LeftExpr = Column, RightExpr = Literal(end) };
					case ">=": return new DmlfGreaterEqualCondition { LeftExpr = Column, RightExpr = Literal(start) };
					case "<": return new DmlfLessCondition { LeftExpr = Column, RightExpr = Literal(start) };
					case "<=": return new DmlfLessCondition { LeftExpr = Column, RightExpr = Literal(end) };
				}
				throw new FormatException();
			}

			static DmlfExpression Literal(object value)
			{
				return new DmlfLiteralExpression { Value = value };
			}

			static bool IsQuoted(string s)
			{
				return s.Length >= 2 && (s[0] == '\'' || s[0] == '"') && s[s.Length - 1] == s[0];
			}

			static bool IsIdent(string s)
			{
				return Regex.IsMatch(s, @"^(\[[^\]]*\]|@\w+)(\.\[[^\]]*\])*$");
			}

			static bool IsQuotedOrIdent(string s)
			{
				return IsQuoted(s) || IsIdent(s);
			}

			/// <summary>Right side of a comparison: identifier, quoted text or a value of the column's type.</summary>
			DmlfExpression Operand(string text)
			{
				if (IsIdent(text)) return new DmlfSqlIdentifierExpression { Value = text };
				if (IsQuoted(text))
				{
					var inner = text.Substring(1, text.Length - 2).Replace(new string(text[0], 2), text[0].ToString());
					if (Type == ExpressionType.Number || Type == ExpressionType.DateTime || Type == ExpressionType.Logical)
					{
						try
						{
							return TypedValue(inner);
						}
						catch (FormatException)
						{
						}
					}
					return new DmlfStringExpression { Value = inner };
				}
				return TypedValue(text);
			}

			DmlfExpression TypedValue(string text)
			{
				switch (Type)
				{
					case ExpressionType.Number:
						{
							decimal d;
							if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) throw new FormatException();
							if (d == Math.Truncate(d) && d >= long.MinValue && d <= long.MaxValue) return Literal((long)d);
							return Literal(d);
						}
					case ExpressionType.DateTime:
						{
							DateTime start, end;
							if (!ParseDateRange(text, out start, out end)) throw new FormatException();
							return Literal(start);
						}
					case ExpressionType.Logical:
						switch (text.Trim().ToLowerInvariant())
						{
							case "1": case "true": case "yes": case "y": case "t": return Literal(true);
							case "0": case "false": case "no": case "n": case "f": return Literal(false);
						}
						throw new FormatException();
					case ExpressionType.String:
						return new DmlfStringExpression { Value = text };
				}
				throw new FormatException();
			}
		}

		/// <summary>The period that a date text names, as [start, end).</summary>
		internal static bool ParseDateRange(string text, out DateTime start, out DateTime end)
		{
			start = end = default(DateTime);
			var s = text.Trim().ToLowerInvariant();
			var today = DateTime.Today;
			int dow = ((int)today.DayOfWeek + 6) % 7;
			var week = today.AddDays(-dow);
			var month = new DateTime(today.Year, today.Month, 1);
			var year = new DateTime(today.Year, 1, 1);
			switch (s)
			{
				case "today": start = today; end = today.AddDays(1); return true;
				case "yesterday": start = today.AddDays(-1); end = today; return true;
				case "tomorrow": start = today.AddDays(1); end = today.AddDays(2); return true;
				case "this week": start = week; end = week.AddDays(7); return true;
				case "last week": start = week.AddDays(-7); end = week; return true;
				case "next week": start = week.AddDays(7); end = week.AddDays(14); return true;
				case "this month": start = month; end = month.AddMonths(1); return true;
				case "last month": start = month.AddMonths(-1); end = month; return true;
				case "next month": start = month.AddMonths(1); end = month.AddMonths(2); return true;
				case "this year": start = year; end = year.AddYears(1); return true;
				case "last year": start = year.AddYears(-1); end = year; return true;
				case "next year": start = year.AddYears(1); end = year.AddYears(2); return true;
			}
			try
			{
				var m = Regex.Match(s, @"^(\d{4})$");
				if (m.Success)
				{
					start = new DateTime(Int(m, 1), 1, 1);
					end = start.AddYears(1);
					return true;
				}
				m = Regex.Match(s, @"^(\d{4})[-/](\d{1,2})$");
				if (m.Success)
				{
					start = new DateTime(Int(m, 1), Int(m, 2), 1);
					end = start.AddMonths(1);
					return true;
				}
				m = Regex.Match(s, @"^(\d{4})[-/](\d{1,2})[-/](\d{1,2})(?:[ t](\d{1,2}):(\d{2})(?::(\d{2})(?:\.(\d{1,3}))?)?)?$");
				if (!m.Success) m = Regex.Match(s, @"^(?<3>\d{1,2})\.\s*(?<2>\d{1,2})\.\s*(?<1>\d{4})(?:\s+(?<4>\d{1,2}):(?<5>\d{2})(?::(?<6>\d{2})(?:\.(?<7>\d{1,3}))?)?)?$");
				if (!m.Success) m = Regex.Match(s, @"^(?<2>\d{1,2})/(?<3>\d{1,2})/(?<1>\d{4})(?:\s+(?<4>\d{1,2}):(?<5>\d{2})(?::(?<6>\d{2})(?:\.(?<7>\d{1,3}))?)?)?$");
				if (m.Success)
				{
					start = new DateTime(Int(m, 1), Int(m, 2), Int(m, 3));
					if (!m.Groups[4].Success)
					{
						end = start.AddDays(1);
						return true;
					}
					start = start.AddHours(Int(m, 4)).AddMinutes(Int(m, 5));
					if (!m.Groups[6].Success)
					{
						end = start.AddMinutes(1);
						return true;
					}
					start = start.AddSeconds(Int(m, 6));
					if (!m.Groups[7].Success)
					{
						end = start.AddSeconds(1);
						return true;
					}
					start = start.AddMilliseconds(int.Parse(m.Groups[7].Value.PadRight(3, '0'), CultureInfo.InvariantCulture));
					end = start.AddMilliseconds(1);
					return true;
				}
			}
			catch (ArgumentOutOfRangeException)
			{
			}
			return false;
		}

		static int Int(Match m, int group)
		{
			return int.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
		}
	}
}
