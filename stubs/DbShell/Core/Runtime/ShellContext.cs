// Stand-in for DbShell's ShellContext: the scope a script runs in (variables, placeholders, files, default connection, output).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using DbShell.Common;

namespace DbShell.Core.Runtime
{
	public class ShellContext : IShellContext
	{
		static readonly Regex _placeholder = new Regex(@"\$\{([^}]*)\}|\$\(([^)]*)\)");
		readonly ShellContext _parent;
		readonly ShellRunner _runner;
		readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		string _defaultConnection;
		string _directory;

		/// <summary>Top-level context; runner (may be null) gets its output and can cancel it.</summary>
		public ShellContext(ShellRunner runner)
		{
			_runner = runner;
		}

		ShellContext(ShellContext parent)
		{
			_parent = parent;
			_runner = parent._runner;
		}

		/// <summary>Directory against which relative file names resolve (the script's folder).</summary>
		internal string Directory
		{
			get { return _directory ?? _parent?.Directory; }
			set { _directory = value; }
		}

		internal void CheckCanceled()
		{
			if (_runner != null && _runner.IsCanceled)
			{
				throw new OperationCanceledException("Process canceled");
			}
		}

		ShellContext FindScope(string name)
		{
			for (var ctx = this; ctx != null; ctx = ctx._parent)
			{
				if (ctx._variables.ContainsKey(name))
				{
					return ctx;
				}
			}
			return null;
		}

		public void SetVariable(string name, object value)
		{
			(FindScope(name) ?? this)._variables[name] = value;
		}

		public object GetVariable(string name)
		{
			var scope = FindScope(name);
			return scope?._variables[name];
		}

		public object Evaluate(string expression)
		{
			if (string.IsNullOrWhiteSpace(expression))
			{
				return null;
			}
			return new ExpressionEvaluator(expression, name => FindScope(name) != null, GetVariable).Evaluate();
		}

		public string Replace(string value)
		{
			if (string.IsNullOrEmpty(value) || value.IndexOf('$') < 0)
			{
				return value;
			}
			return _placeholder.Replace(value, m =>
			{
				string expr = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
				// an unknown plain name (e.g. a sqlcmd variable in SQL text) stays as it is
				if (Regex.IsMatch(expr, @"^[A-Za-z_]\w*$") && FindScope(expr) == null)
				{
					return m.Value;
				}
				return Convert.ToString(Evaluate(expr), System.Globalization.CultureInfo.InvariantCulture);
			});
		}

		public string ResolveFile(string file, ResolveFileMode mode)
		{
			if (string.IsNullOrEmpty(file) || file.Contains("://"))
			{
				return file;
			}
			string full = Path.GetFullPath(Path.IsPathRooted(file) ? file : Path.Combine(Directory ?? System.IO.Directory.GetCurrentDirectory(), file));
			if (mode == ResolveFileMode.ForExecute && !Path.IsPathRooted(file) && !File.Exists(full) && !System.IO.Directory.Exists(full))
			{
				// a program or document the system finds itself
				return file;
			}
			if (mode == ResolveFileMode.Output)
			{
				string dir = Path.GetDirectoryName(full);
				if (!string.IsNullOrEmpty(dir))
				{
					System.IO.Directory.CreateDirectory(dir);
				}
			}
			return full;
		}

		public void OutputMessage(string message)
		{
			if (_runner != null)
			{
				_runner.RaiseOutputMessage(message);
			}
			else
			{
				Trace.WriteLine(message);
			}
		}

		public string GetDefaultConnection()
		{
			return _defaultConnection ?? _parent?.GetDefaultConnection();
		}

		public void SetDefaultConnection(string connection)
		{
			_defaultConnection = connection;
		}

		public IShellContext CreateChildContext()
		{
			return new ShellContext(this);
		}

		public void Dispose()
		{
			_variables.Clear();
		}
	}
}
