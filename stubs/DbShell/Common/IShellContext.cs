// Stand-in for DbShell's IShellContext: variables, placeholder replacing, files, default connection and output of a running script.
using System;

namespace DbShell.Common
{
	public enum ResolveFileMode
	{
		Input,
		Output,
		ForExecute,
	}

	public interface IShellContext : IDisposable
	{
		/// <summary>Replaces ${expression} and $(expression) placeholders (variables, members, operators) in the text; unknown plain names stay.</summary>
		string Replace(string value);
		/// <summary>Evaluates a C#-like expression over the variables (literals, variables, members, calls, operators).</summary>
		object Evaluate(string expression);
		void SetVariable(string name, object value);
		object GetVariable(string name);
		/// <summary>Full path of a file, relative names resolved against the script's directory.</summary>
		string ResolveFile(string file, ResolveFileMode mode);
		void OutputMessage(string message);
		/// <summary>Provider string of the default connection (e.g. the one a Batch sets), or null.</summary>
		string GetDefaultConnection();
		void SetDefaultConnection(string connection);
		/// <summary>A nested scope: sees the parent's variables, its own settings don't leak to the parent.</summary>
		IShellContext CreateChildContext();
	}
}
