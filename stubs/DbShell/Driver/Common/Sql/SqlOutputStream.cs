// Stand-in for DbShell's SqlOutputStream: writes a dumper's commands to a TextWriter, each ended with the dialect's delimiter.
using System.IO;
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Driver.Common.Sql
{
	public class SqlOutputStream : ISqlOutputStream
	{
		TextWriter _writer;
		string _delimiter;
		bool _pending;

		public SqlOutputStream(ISqlDialect dialect, TextWriter writer, SqlFormatProperties props)
		{
			_writer = writer;
			_delimiter = dialect != null ? dialect.CommandDelimiter : ";\n";
		}

		/// <summary>Replaces the text written after each command (e.g. "" when the caller writes its own).</summary>
		public void OverrideCommandDelimiter(string delimiter)
		{
			_delimiter = delimiter;
		}

		public void Write(string text)
		{
			_writer.Write(text);
			_pending = _pending || !string.IsNullOrWhiteSpace(text);
		}

		/// <summary>Ends the command written since the last end; nothing when there is none (no empty batches).</summary>
		public void EndCommand()
		{
			if (!_pending)
			{
				return;
			}
			_pending = false;
			_writer.Write(_delimiter);
		}
	}
}
