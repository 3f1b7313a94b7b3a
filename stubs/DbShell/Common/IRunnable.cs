// Stand-in for DbShell's IRunnable: a command that runs in a shell context.
namespace DbShell.Common
{
	public interface IRunnable
	{
		void Run(IShellContext context);
	}
}
