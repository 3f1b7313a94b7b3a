// Stand-in for DbShell's Echo: writes a message (variables replaced) to the script's output.
using DbShell.Common;
using DbShell.Core.Utility;

namespace DbShell.Core
{
	public class Echo : RunnableBase
	{
		public string Message { get; set; }

		protected override void DoRun(IShellContext context)
		{
			context.OutputMessage(context.Replace(Message));
		}
	}
}
