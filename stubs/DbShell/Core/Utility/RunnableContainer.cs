// Stand-in for DbShell's RunnableContainer: a command holding child commands (its script content) that it runs in order.
using System.Collections.Generic;
using DbShell.Common;

namespace DbShell.Core.Utility
{
	[XamlContent("Commands")]
	public abstract class RunnableContainer : RunnableBase
	{
		public List<IRunnable> Commands { get; } = new List<IRunnable>();

		public void RunContainer(IShellContext context)
		{
			foreach (var command in Commands)
			{
				command.Run(context);
			}
		}

		public override string ToString()
		{
			return GetType().Name + " (" + Commands.Count + " commands)";
		}
	}
}
