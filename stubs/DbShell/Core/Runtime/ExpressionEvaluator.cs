// Stand-in for DbShell's script expressions: a small C#-like evaluator over the context's variables
// (literals, variables, members, calls, indexers, delegates, static members of types, ! - * / % + - comparisons == != && || ?? ?:).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DbShell.Core.Runtime
{
	internal class ExpressionEvaluator
	{
		readonly string _text;
		readonly Func<string, bool> _hasVariable;
		readonly Func<string, object> _getVariable;
		int _pos;

		public ExpressionEvaluator(string text, Func<string, bool> hasVariable, Func<string, object> getVariable)
		{
			_text = text;
			_hasVariable = hasVariable;
			_getVariable = getVariable;
		}

		public object Evaluate()
		{
			var expr = ParseTernary();
			SkipSpaces();
			if (_pos < _text.Length)
			{
				throw Error("Unexpected '" + _text.Substring(_pos) + "'");
			}
			return expr();
		}

		Exception Error(string message)
		{
			return new FormatException(message + " in expression: " + _text);
		}

		void SkipSpaces()
		{
			while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
			{
				_pos++;
			}
		}

		bool Eat(string op)
		{
			SkipSpaces();
			if (string.CompareOrdinal(_text, _pos, op, 0, op.Length) == 0)
			{
				// "=" must not eat "==", "<" not "<=", "?" not "??", "&&"/"||" whole
				if (op.Length == 1 && _pos + 1 < _text.Length && "=<>!?".IndexOf(op[0]) >= 0 && (_text[_pos + 1] == '=' || (op == "?" && (_text[_pos + 1] == '?' || _text[_pos + 1] == '.'))))
				{
					return false;
				}
				_pos += op.Length;
				return true;
			}
			return false;
		}

		void Expect(string op)
		{
			if (!Eat(op))
			{
				throw Error("Expected '" + op + "'");
			}
		}

		Func<object> ParseTernary()
		{
			var cond = ParseCoalesce();
			if (Eat("?"))
			{
				var a = ParseTernary();
				Expect(":");
				var b = ParseTernary();
				return () => ToBool(cond()) ? a() : b();
			}
			return cond;
		}

		Func<object> ParseCoalesce()
		{
			var left = ParseOr();
			if (Eat("??"))
			{
				var right = ParseCoalesce();
				return () => left() ?? right();
			}
			return left;
		}

		Func<object> ParseOr()
		{
			var left = ParseAnd();
			while (Eat("||"))
			{
				var l = left;
				var r = ParseAnd();
				left = () => ToBool(l()) || ToBool(r());
			}
			return left;
		}

		Func<object> ParseAnd()
		{
			var left = ParseEquality();
			while (Eat("&&"))
			{
				var l = left;
				var r = ParseEquality();
				left = () => ToBool(l()) && ToBool(r());
			}
			return left;
		}

		Func<object> ParseEquality()
		{
			var left = ParseRelational();
			while (true)
			{
				var l = left;
				if (Eat("=="))
				{
					var r = ParseRelational();
					left = () => AreEqual(l(), r());
				}
				else if (Eat("!="))
				{
					var r = ParseRelational();
					left = () => !AreEqual(l(), r());
				}
				else
				{
					return left;
				}
			}
		}

		Func<object> ParseRelational()
		{
			var left = ParseAdditive();
			while (true)
			{
				string op = Eat("<=") ? "<=" : Eat(">=") ? ">=" : Eat("<") ? "<" : Eat(">") ? ">" : null;
				if (op == null)
				{
					return left;
				}
				var l = left;
				var r = ParseAdditive();
				left = () =>
				{
					int cmp = Compare(l(), r());
					return op == "<" ? cmp < 0 : op == ">" ? cmp > 0 : op == "<=" ? cmp <= 0 : cmp >= 0;
				};
			}
		}

		Func<object> ParseAdditive()
		{
			var left = ParseMultiplicative();
			while (true)
			{
				char op = Eat("+") ? '+' : Eat("-") ? '-' : '\0';
				if (op == '\0')
				{
					return left;
				}
				var l = left;
				var r = ParseMultiplicative();
				left = () =>
				{
					object a = l(), b = r();
					if (op == '+' && (a is string || b is string))
					{
						return Convert.ToString(a, CultureInfo.InvariantCulture) + Convert.ToString(b, CultureInfo.InvariantCulture);
					}
					return Arithmetic(a, b, op);
				};
			}
		}

		Func<object> ParseMultiplicative()
		{
			var left = ParseUnary();
			while (true)
			{
				char op = Eat("*") ? '*' : Eat("/") ? '/' : Eat("%") ? '%' : '\0';
				if (op == '\0')
				{
					return left;
				}
				var l = left;
				var r = ParseUnary();
				left = () => Arithmetic(l(), r(), op);
			}
		}

		Func<object> ParseUnary()
		{
			if (Eat("!"))
			{
				var e = ParseUnary();
				return () => !ToBool(e());
			}
			if (Eat("-"))
			{
				var e = ParseUnary();
				return () => Arithmetic(0, e(), '-');
			}
			return ParsePostfix(ParsePrimary());
		}

		Func<object> ParsePostfix(Func<object> target)
		{
			while (true)
			{
				if (Eat("?.") || Eat("."))
				{
					var t = target;
					string name = ParseIdentifier();
					if (Eat("("))
					{
						var args = ParseArguments(")");
						target = () => CallMethod(t(), name, args.Select(a => a()).ToArray());
					}
					else
					{
						target = () => GetMember(t(), name);
					}
				}
				else if (Eat("["))
				{
					var t = target;
					var args = ParseArguments("]");
					target = () => GetIndex(t(), args.Select(a => a()).ToArray());
				}
				else if (Eat("("))
				{
					var t = target;
					var args = ParseArguments(")");
					target = () => Invoke(t(), args.Select(a => a()).ToArray());
				}
				else
				{
					return target;
				}
			}
		}

		List<Func<object>> ParseArguments(string close)
		{
			var res = new List<Func<object>>();
			if (Eat(close))
			{
				return res;
			}
			do
			{
				res.Add(ParseTernary());
			}
			while (Eat(","));
			Expect(close);
			return res;
		}

		string ParseIdentifier()
		{
			SkipSpaces();
			int start = _pos;
			while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_') && (_pos > start || !char.IsDigit(_text[_pos])))
			{
				_pos++;
			}
			if (start == _pos)
			{
				throw Error("Expected name at " + start);
			}
			return _text.Substring(start, _pos - start);
		}

		Func<object> ParsePrimary()
		{
			SkipSpaces();
			if (_pos >= _text.Length)
			{
				throw Error("Unexpected end");
			}
			char c = _text[_pos];
			if (Eat("("))
			{
				var e = ParseTernary();
				Expect(")");
				return e;
			}
			if (c == '"' || c == '\'')
			{
				string s = ParseString(c);
				return () => s;
			}
			if (char.IsDigit(c))
			{
				object num = ParseNumber();
				return () => num;
			}
			string name = ParseIdentifier();
			switch (name)
			{
				case "true":
					return () => true;
				case "false":
					return () => false;
				case "null":
					return () => null;
			}
			if (_hasVariable(name))
			{
				return () => _getVariable(name);
			}
			// a type for static members: Math, String, System.IO.Path ...
			string typeName = name;
			int save = _pos;
			while (true)
			{
				var type = FindType(typeName);
				if (type != null)
				{
					return () => type;
				}
				if (!Eat("."))
				{
					break;
				}
				typeName += "." + ParseIdentifier();
			}
			_pos = save;
			throw Error("Unknown variable " + name);
		}

		static Type FindType(string name)
		{
			var res = Type.GetType("System." + name) ?? Type.GetType(name);
			if (res != null)
			{
				return res;
			}
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				res = asm.GetType(name) ?? asm.GetType("System." + name);
				if (res != null)
				{
					return res;
				}
			}
			return null;
		}

		string ParseString(char quote)
		{
			var sb = new System.Text.StringBuilder();
			_pos++;
			while (_pos < _text.Length && _text[_pos] != quote)
			{
				char c = _text[_pos++];
				if (c == '\\' && _pos < _text.Length)
				{
					c = _text[_pos++];
					c = c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c == '0' ? '\0' : c;
				}
				sb.Append(c);
			}
			Expect(quote.ToString());
			return sb.ToString();
		}

		object ParseNumber()
		{
			int start = _pos;
			while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.' || _text[_pos] == 'e' || _text[_pos] == 'E'
				|| ((_text[_pos] == '+' || _text[_pos] == '-') && (_text[_pos - 1] == 'e' || _text[_pos - 1] == 'E'))))
			{
				_pos++;
			}
			string s = _text.Substring(start, _pos - start);
			if (_pos < _text.Length && "mMdDlL".IndexOf(_text[_pos]) >= 0)
			{
				char suffix = char.ToLower(_text[_pos++]);
				return suffix == 'm' ? decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)
					: suffix == 'd' ? double.Parse(s, CultureInfo.InvariantCulture) : (object)long.Parse(s, CultureInfo.InvariantCulture);
			}
			if (s.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0)
			{
				return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
			}
			long l = long.Parse(s, CultureInfo.InvariantCulture);
			return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
		}

		static bool ToBool(object value)
		{
			return value != null && (value is bool b ? b : Convert.ToBoolean(value, CultureInfo.InvariantCulture));
		}

		static bool IsNumber(object value)
		{
			return value is int || value is long || value is short || value is byte || value is sbyte || value is ushort || value is uint || value is ulong
				|| value is double || value is float || value is decimal;
		}

		static object Arithmetic(object a, object b, char op)
		{
			if (a == null || b == null)
			{
				return null;
			}
			if (!IsNumber(a) || !IsNumber(b))
			{
				throw new InvalidOperationException("Operator " + op + " needs numbers");
			}
			if (a is double || a is float || b is double || b is float)
			{
				double x = Convert.ToDouble(a, CultureInfo.InvariantCulture), y = Convert.ToDouble(b, CultureInfo.InvariantCulture);
				return op == '+' ? x + y : op == '-' ? x - y : op == '*' ? x * y : op == '/' ? x / y : x % y;
			}
			if (a is decimal || b is decimal || a is ulong || b is ulong)
			{
				decimal x = Convert.ToDecimal(a, CultureInfo.InvariantCulture), y = Convert.ToDecimal(b, CultureInfo.InvariantCulture);
				return op == '+' ? x + y : op == '-' ? x - y : op == '*' ? x * y : op == '/' ? x / y : x % y;
			}
			long p = Convert.ToInt64(a, CultureInfo.InvariantCulture), q = Convert.ToInt64(b, CultureInfo.InvariantCulture);
			long res = op == '+' ? p + q : op == '-' ? p - q : op == '*' ? p * q : op == '/' ? p / q : p % q;
			return !(a is long) && !(b is long) && res >= int.MinValue && res <= int.MaxValue ? (object)(int)res : res;
		}

		static bool AreEqual(object a, object b)
		{
			if (a == null || b == null)
			{
				return a == null && b == null;
			}
			if (IsNumber(a) && IsNumber(b))
			{
				return Compare(a, b) == 0;
			}
			if (a is Enum || b is Enum)
			{
				return string.Equals(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
			}
			return a.Equals(b);
		}

		static int Compare(object a, object b)
		{
			if (IsNumber(a) && IsNumber(b))
			{
				return a is double || a is float || b is double || b is float
					? Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture))
					: Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
			}
			if (a is string s && b is string t)
			{
				return string.CompareOrdinal(s, t);
			}
			if (a is IComparable ca)
			{
				return ca.CompareTo(b);
			}
			throw new InvalidOperationException("Cannot compare " + a?.GetType().Name + " and " + b?.GetType().Name);
		}

		static object GetMember(object target, string name)
		{
			if (target == null)
			{
				return null;
			}
			var type = target as Type ?? target.GetType();
			var flags = BindingFlags.Public | BindingFlags.IgnoreCase | (target is Type ? BindingFlags.Static : BindingFlags.Instance);
			object instance = target is Type ? null : target;
			var prop = type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
				.OrderBy(p => p.Name == name ? 0 : 1).FirstOrDefault();
			if (prop != null)
			{
				return prop.GetValue(instance);
			}
			var field = type.GetField(name, flags);
			if (field != null)
			{
				return field.GetValue(instance);
			}
			if (target is IDictionary dict && dict.Contains(name))
			{
				return dict[name];
			}
			throw new MissingMemberException(type.Name, name);
		}

		static object GetIndex(object target, object[] args)
		{
			switch (target)
			{
				case null:
					return null;
				case string s:
					return s[Convert.ToInt32(args[0], CultureInfo.InvariantCulture)];
				case Array array:
					return array.GetValue(args.Select(x => Convert.ToInt64(x, CultureInfo.InvariantCulture)).ToArray());
				case IDictionary dict:
					return dict.Contains(args[0]) ? dict[args[0]] : null;
				case IList list:
					return list[Convert.ToInt32(args[0], CultureInfo.InvariantCulture)];
			}
			var prop = target.GetType().GetProperties().FirstOrDefault(p => p.GetIndexParameters().Length == args.Length);
			if (prop == null)
			{
				throw new InvalidOperationException(target.GetType().Name + " has no indexer");
			}
			return prop.GetValue(target, ConvertArgs(prop.GetIndexParameters(), args));
		}

		static object Invoke(object target, object[] args)
		{
			if (target is Delegate del)
			{
				return del.DynamicInvoke(ConvertArgs(del.Method.GetParameters(), args));
			}
			throw new InvalidOperationException((target?.GetType().Name ?? "null") + " cannot be called");
		}

		static object CallMethod(object target, string name, object[] args)
		{
			if (target == null)
			{
				return null;
			}
			var type = target as Type ?? target.GetType();
			var flags = BindingFlags.Public | (target is Type ? BindingFlags.Static : BindingFlags.Instance);
			foreach (var method in type.GetMethods(flags).Where(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == args.Length))
			{
				var converted = ConvertArgs(method.GetParameters(), args);
				if (converted != null)
				{
					try
					{
						return method.Invoke(target is Type ? null : target, converted);
					}
					catch (TargetInvocationException ex) when (ex.InnerException != null)
					{
						throw ex.InnerException;
					}
				}
			}
			throw new MissingMethodException(type.Name, name);
		}

		/// <summary>Arguments converted to the parameter types, or null when they don't fit.</summary>
		static object[] ConvertArgs(ParameterInfo[] pars, object[] args)
		{
			var res = new object[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				var type = pars[i].ParameterType;
				if (args[i] == null)
				{
					if (type.IsValueType && Nullable.GetUnderlyingType(type) == null)
					{
						return null;
					}
				}
				else if (type.IsInstanceOfType(args[i]))
				{
					res[i] = args[i];
				}
				else if (args[i] is IConvertible && typeof(IConvertible).IsAssignableFrom(Nullable.GetUnderlyingType(type) ?? type))
				{
					try
					{
						res[i] = (type.IsEnum && args[i] is string s) ? Enum.Parse(type, s, true) : Convert.ChangeType(args[i], Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
					}
					catch
					{
						return null;
					}
				}
				else
				{
					return null;
				}
			}
			return res;
		}
	}
}
