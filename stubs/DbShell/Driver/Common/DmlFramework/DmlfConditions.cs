// Stand-in for DbShell's DML framework conditions: comparisons, LIKE, IN, NULL tests, BETWEEN, EXISTS and AND/OR/NOT, in SQL and in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.Common.DmlFramework
{
	public abstract class DmlfConditionBase : DmlfBase
	{
		/// <summary>Evaluates the condition on an in-memory row; conditions that only SQL can decide give false.</summary>
		public virtual bool EvalCondition(IDmlfNamespace ns)
		{
			return false;
		}
	}

	public abstract class DmlfCompoudCondition : DmlfConditionBase
	{
		public List<DmlfConditionBase> Conditions { get; private set; } = new List<DmlfConditionBase>();

		protected abstract string Operator { get; }
		protected abstract string EmptyCondition { get; }

		public override void GenSql(ISqlDumper dmp)
		{
			if (Conditions.Count == 0)
			{
				dmp.Put(EmptyCondition);
				return;
			}
			if (Conditions.Count == 1)
			{
				Conditions[0].GenSql(dmp);
				return;
			}
			dmp.Put("(");
			for (int i = 0; i < Conditions.Count; i++)
			{
				if (i > 0) dmp.Put(Operator);
				Conditions[i].GenSql(dmp);
			}
			dmp.Put(")");
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			return Conditions;
		}
	}

	public class DmlfAndCondition : DmlfCompoudCondition
	{
		protected override string Operator => " ^and ";
		protected override string EmptyCondition => "1=1";

		public override bool EvalCondition(IDmlfNamespace ns)
		{
			return Conditions.All(x => x.EvalCondition(ns));
		}
	}

	public class DmlfOrCondition : DmlfCompoudCondition
	{
		protected override string Operator => " ^or ";
		protected override string EmptyCondition => "1=0";

		public override bool EvalCondition(IDmlfNamespace ns)
		{
			return Conditions.Any(x => x.EvalCondition(ns));
		}
	}

	public class DmlfNotCondition : DmlfConditionBase
	{
		public DmlfConditionBase Expr { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("^not (");
			Expr.GenSql(dmp);
			dmp.Put(")");
		}

		public override bool EvalCondition(IDmlfNamespace ns)
		{
			return !Expr.EvalCondition(ns);
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Expr;
		}
	}

	public class DmlfFalseCondition : DmlfConditionBase
	{
		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("1=0");
		}
	}

	/// <summary>A condition given as SQL text.</summary>
	public class DmlfLiteralCondition : DmlfConditionBase
	{
		public string Sql { get; set; }

		public DmlfLiteralCondition(string sql)
		{
			Sql = sql;
		}

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("(");
			dmp.WriteRaw(Sql);
			dmp.Put(")");
		}
	}

	public abstract class DmlfBinaryCondition : DmlfConditionBase
	{
		public DmlfExpression LeftExpr { get; set; }
		public DmlfExpression RightExpr { get; set; }

		protected abstract string Operator { get; }

		public override void GenSql(ISqlDumper dmp)
		{
			LeftExpr.GenSql(dmp);
			dmp.Put(" " + Operator + " ");
			RightExpr.GenSql(dmp);
		}

		public override bool EvalCondition(IDmlfNamespace ns)
		{
			return Test(LeftExpr.EvalExpression(ns), RightExpr.EvalExpression(ns));
		}

		protected virtual bool Test(object left, object right)
		{
			var cmp = DmlfValues.Compare(left, right);
			return cmp != null && TestCompare(cmp.Value);
		}

		protected virtual bool TestCompare(int cmp)
		{
			return false;
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return LeftExpr;
			yield return RightExpr;
		}
	}

	public class DmlfEqualCondition : DmlfBinaryCondition
	{
		protected override string Operator => "=";
		protected override bool TestCompare(int cmp) => cmp == 0;
	}

	public class DmlfNotEqualCondition : DmlfBinaryCondition
	{
		protected override string Operator => "<>";
		protected override bool TestCompare(int cmp) => cmp != 0;
	}

	public class DmlfGreaterCondition : DmlfBinaryCondition
	{
		protected override string Operator => ">";
		protected override bool TestCompare(int cmp) => cmp > 0;
	}

	public class DmlfGreaterEqualCondition : DmlfBinaryCondition
	{
		protected override string Operator => ">=";
		protected override bool TestCompare(int cmp) => cmp >= 0;
	}

	public class DmlfLessCondition : DmlfBinaryCondition
	{
		protected override string Operator => "<";
		protected override bool TestCompare(int cmp) => cmp < 0;
	}

	public class DmlfLessEqualCondition : DmlfBinaryCondition
	{
		protected override string Operator => "<=";
		protected override bool TestCompare(int cmp) => cmp <= 0;
	}

	public class DmlfLikeCondition : DmlfBinaryCondition
	{
		protected override string Operator => "^like";
		protected override bool Test(object left, object right) => left != null && right != null && DmlfValues.Like(left, right.ToString());
	}

	public class DmlfNotLikeCondition : DmlfBinaryCondition
	{
		protected override string Operator => "^not ^like";
		protected override bool Test(object left, object right) => left != null && right != null && !DmlfValues.Like(left, right.ToString());
	}

	public class DmlfInCondition : DmlfBinaryCondition
	{
		protected override string Operator => "^in";

		public override void GenSql(ISqlDumper dmp)
		{
			LeftExpr.GenSql(dmp);
			dmp.Put(" " + Operator + " ");
			// lists and subselects write their own parentheses, as does raw SQL starting with one
			bool parens = !(RightExpr is DmlfLiteralListExpression || RightExpr is DmlfSubSelectExpression
				|| (RightExpr is DmlfSqlValueExpression sv && sv.Value != null && sv.Value.TrimStart().StartsWith("(")));
			if (parens) dmp.Put("(");
			RightExpr.GenSql(dmp);
			if (parens) dmp.Put(")");
		}

		protected override bool Test(object left, object right)
		{
			if (left == null || right == null) return false;
			if (right is string s) return DmlfValues.Compare(left, s) == 0;
			if (right is IEnumerable list) return list.Cast<object>().Any(x => DmlfValues.Compare(left, x) == 0);
			return DmlfValues.Compare(left, right) == 0;
		}
	}

	public class DmlfNotInCondition : DmlfInCondition
	{
		protected override string Operator => "^not ^in";

		protected override bool Test(object left, object right)
		{
			return left != null && right != null && !base.Test(left, right);
		}
	}

	public class DmlfIsNullCondition : DmlfConditionBase
	{
		public DmlfExpression Expr { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			Expr.GenSql(dmp);
			dmp.Put(" ^is ^null");
		}

		public override bool EvalCondition(IDmlfNamespace ns)
		{
			var v = Expr.EvalExpression(ns);
			return v == null || v is DBNull;
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Expr;
		}
	}

	public class DmlfIsNotNullCondition : DmlfIsNullCondition
	{
		public override void GenSql(ISqlDumper dmp)
		{
			Expr.GenSql(dmp);
			dmp.Put(" ^is ^not ^null");
		}

		public override bool EvalCondition(IDmlfNamespace ns)
		{
			return !base.EvalCondition(ns);
		}
	}

	public class DmlfBetweenCondition : DmlfConditionBase
	{
		public DmlfExpression Expr { get; set; }
		public DmlfExpression LowerBound { get; set; }
		public DmlfExpression UpperBound { get; set; }

		protected virtual bool Negate => false;

		public override void GenSql(ISqlDumper dmp)
		{
			Expr.GenSql(dmp);
			dmp.Put(Negate ? " ^not ^between " : " ^between ");
			LowerBound.GenSql(dmp);
			dmp.Put(" ^and ");
			UpperBound.GenSql(dmp);
		}

		public override bool EvalCondition(IDmlfNamespace ns)
		{
			var v = Expr.EvalExpression(ns);
			var lo = DmlfValues.Compare(v, LowerBound.EvalExpression(ns));
			var hi = DmlfValues.Compare(v, UpperBound.EvalExpression(ns));
			if (lo == null || hi == null) return false;
			return (lo >= 0 && hi <= 0) != Negate;
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Expr;
			yield return LowerBound;
			yield return UpperBound;
		}
	}

	public class DmlfNotBetweenCondition : DmlfBetweenCondition
	{
		protected override bool Negate => true;
	}

	public class DmlfExistCondition : DmlfConditionBase
	{
		public DmlfSelect Select { get; set; }

		protected virtual string Keyword => "^exists";

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put(Keyword + " (");
			Select.GenSql(dmp);
			dmp.Put(")");
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Select;
		}
	}

	public class DmlfNotExistCondition : DmlfExistCondition
	{
		protected override string Keyword => "^not ^exists";
	}

	/// <summary>Comparison of in-memory values the way SQL compares them: numbers, dates, booleans, then text without case.</summary>
	internal static class DmlfValues
	{
		static bool IsNumber(object v)
		{
			return v is byte || v is sbyte || v is short || v is ushort || v is int || v is uint || v is long || v is ulong
				|| v is float || v is double || v is decimal;
		}

		static bool TryNumber(object v, out decimal res)
		{
			res = 0;
			try
			{
				if (IsNumber(v))
				{
					res = Convert.ToDecimal(v, CultureInfo.InvariantCulture);
					return true;
				}
				if (v is bool b)
				{
					res = b ? 1 : 0;
					return true;
				}
				if (v is string s) return decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out res);
			}
			catch (OverflowException)
			{
			}
			return false;
		}

		static bool TryDate(object v, out DateTime res)
		{
			res = default(DateTime);
			if (v is DateTime d)
			{
				res = d;
				return true;
			}
			if (v is DateTimeOffset dto)
			{
				res = dto.DateTime;
				return true;
			}
			if (v is string s) return DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out res);
			return false;
		}

		/// <summary>Null when either value is null or they can't be compared.</summary>
		public static int? Compare(object a, object b)
		{
			if (a == null || b == null || a is DBNull || b is DBNull) return null;
			if (IsNumber(a) || IsNumber(b) || a is bool || b is bool)
			{
				if (TryNumber(a, out var x) && TryNumber(b, out var y)) return x.CompareTo(y);
			}
			if (a is DateTime || b is DateTime || a is DateTimeOffset || b is DateTimeOffset)
			{
				if (TryDate(a, out var x) && TryDate(b, out var y)) return x.CompareTo(y);
			}
			if (a is byte[] ba && b is byte[] bb) return ba.SequenceEqual(bb) ? 0 : 1;
			return String.Compare(ToText(a), ToText(b), StringComparison.OrdinalIgnoreCase);
		}

		static string ToText(object v)
		{
			if (v is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		/// <summary>SQL LIKE: % any text, _ one character, [..] character set; without case.</summary>
		public static bool Like(object value, string pattern)
		{
			var sb = new StringBuilder("^");
			for (int i = 0; i < pattern.Length; i++)
			{
				char c = pattern[i];
				if (c == '%') sb.Append(".*");
				else if (c == '_') sb.Append('.');
				else if (c == '[')
				{
					int end = pattern.IndexOf(']', i + 1);
					if (end < 0)
					{
						sb.Append(Regex.Escape("["));
						continue;
					}
					var set = pattern.Substring(i + 1, end - i - 1);
					if (set.StartsWith("^")) set = "^" + Regex.Escape(set.Substring(1)).Replace("\\-", "-");
					else set = Regex.Escape(set).Replace("\\-", "-");
					sb.Append("[" + set + "]");
					i = end;
				}
				else sb.Append(Regex.Escape(c.ToString()));
			}
			sb.Append("$");
			return Regex.IsMatch(ToText(value), sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}
	}
}
