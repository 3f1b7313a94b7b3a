// Stand-in for DbShell's Batch: runs its commands in order, optionally with its own default connection.
using DbShell.Common;
using DbShell.Core.Utility;

namespace DbShell.Core
{
	public class Batch : RunnableContainer
	{
		/// <summary>Provider string that becomes the default connection of the commands; null = keep the current one.</summary>
		public string Connection { get; set; }

		protected override void DoRun(IShellContext context)
		{
			if (Connection == null)
			{
				RunContainer(context);
				return;
			}
			var child = context.CreateChildContext();
			child.SetDefaultConnection(context.Replace(Connection));
			RunContainer(child);
		}
	}
}
