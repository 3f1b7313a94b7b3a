// Stand-in for DbShell's DML framework expressions: column references, literals, raw SQL, placeholders, calls, lists and subselects.
using System.Collections.Generic;
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.Common.DmlFramework
{
	public abstract class DmlfExpression : DmlfBase
	{
		/// <summary>Value of the expression for an in-memory row; null when unknown.</summary>
		public virtual object EvalExpression(IDmlfNamespace ns)
		{
			return null;
		}
	}

	public class DmlfColumnRefExpression : DmlfExpression
	{
		public DmlfColumnRef Column { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			Column.GenSql(dmp);
		}

		public override object EvalExpression(IDmlfNamespace ns)
		{
			return ns.GetValue(Column.ColumnName);
		}
	}

	/// <summary>A value written as a quoted literal of its type.</summary>
	public class DmlfLiteralExpression : DmlfExpression
	{
		public object Value { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("%v", Value);
		}

		public override object EvalExpression(IDmlfNamespace ns)
		{
			return Value;
		}
	}

	/// <summary>A text written as a string literal.</summary>
	public class DmlfStringExpression : DmlfExpression
	{
		public string Value { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("%v", Value);
		}

		public override object EvalExpression(IDmlfNamespace ns)
		{
			return Value;
		}
	}

	/// <summary>SQL text written as it is (e.g. "COUNT(*)", "'abc'", "NVARCHAR(MAX)").</summary>
	public class DmlfSqlValueExpression : DmlfExpression
	{
		public string Value { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("%s", Value);
		}

		public override object EvalExpression(IDmlfNamespace ns)
		{
			var v = Value?.Trim();
			if (v != null && v.Length >= 2 && v[0] == '\'' && v[v.Length - 1] == '\'')
				return v.Substring(1, v.Length - 2).Replace("''", "'");
			return v;
		}
	}

	/// <summary>An identifier as written in a filter ("[dbo].[T].[Col]" or "@param"), written as it is.</summary>
	public class DmlfSqlIdentifierExpression : DmlfExpression
	{
		public string Value { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("%s", Value);
		}

		public override object EvalExpression(IDmlfNamespace ns)
		{
			return ns.GetValue(Value);
		}
	}

	/// <summary>Stands for the filtered column; its Value names the variable read from the namespace.</summary>
	public class DmlfPlaceholderExpression : DmlfExpression
	{
		public string Value { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("%i", Value ?? "");
		}

		public override object EvalExpression(IDmlfNamespace ns)
		{
			return ns.GetValue(Value);
		}
	}

	public class DmlfFuncCallExpression : DmlfExpression
	{
		public string FuncName { get; set; }
		public List<DmlfExpression> Arguments { get; private set; }

		public DmlfFuncCallExpression(string funcName, params DmlfExpression[] args)
		{
			FuncName = funcName;
			Arguments = new List<DmlfExpression>(args);
		}

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("%s(", FuncName);
			for (int i = 0; i < Arguments.Count; i++)
			{
				if (i > 0) dmp.Put(", ");
				Arguments[i].GenSql(dmp);
			}
			dmp.Put(")");
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			return Arguments;
		}
	}

	public class DmlfCountDistinctExpression : DmlfExpression
	{
		public DmlfExpression Argument { get; set; }

		public DmlfCountDistinctExpression(DmlfExpression argument)
		{
			Argument = argument;
		}

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("^count(^distinct ");
			Argument.GenSql(dmp);
			dmp.Put(")");
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Argument;
		}
	}

	/// <summary>A parenthesised list of literals, for IN.</summary>
	public class DmlfLiteralListExpression : DmlfExpression
	{
		public List<object> Values { get; set; } = new List<object>();

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("(%,v)", (object)Values);
		}

		public override object EvalExpression(IDmlfNamespace ns)
		{
			return Values;
		}
	}

	public class DmlfSubSelectExpression : DmlfExpression
	{
		public DmlfSelect Select { get; set; }

		public override void GenSql(ISqlDumper dmp)
		{
			dmp.Put("(");
			Select.GenSql(dmp);
			dmp.Put(")");
		}

		protected override IEnumerable<DmlfBase> GetChildren()
		{
			yield return Select;
		}
	}
}
