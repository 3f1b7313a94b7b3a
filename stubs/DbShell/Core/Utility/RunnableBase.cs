// Stand-in for DbShell's RunnableBase: base of the script commands; Run checks for cancellation, then calls DoRun.
using DbShell.Common;
using DbShell.Core.Runtime;

namespace DbShell.Core.Utility
{
	public abstract class RunnableBase : IRunnable
	{
		public void Run(IShellContext context)
		{
			(context as ShellContext)?.CheckCanceled();
			DoRun(context);
		}

		protected abstract void DoRun(IShellContext context);
	}
}
