// Stand-in for DbShell's ISqlOutputStream: the target that a dumper's commands go to (a text writer or a live connection).
namespace DbShell.Driver.Common.AbstractDb
{
	public interface ISqlOutputStream
	{
		void Write(string text);
		/// <summary>Ends the current command: writes the delimiter, or runs the command.</summary>
		void EndCommand();
	}
}
