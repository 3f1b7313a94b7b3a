// Stand-in for DbShell's ForEach: runs its commands once per file of its source, with the file name in a variable.
using DbShell.Common;
using DbShell.Core.Utility;

namespace DbShell.Core
{
	public class ForEach : RunnableContainer
	{
		public FilesProvider Source { get; set; }
		/// <summary>Variable receiving the current file name.</summary>
		public string Property { get; set; }

		protected override void DoRun(IShellContext context)
		{
			foreach (var file in Source.GetFiles(context))
			{
				var child = context.CreateChildContext();
				child.SetVariable(Property, file);
				RunContainer(child);
			}
		}
	}
}
