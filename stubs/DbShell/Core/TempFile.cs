// Stand-in for DbShell's TempFile: creates an empty temporary file and puts its path into a variable.
using System.IO;
using DbShell.Common;
using DbShell.Core.Utility;

namespace DbShell.Core
{
	public class TempFile : RunnableBase
	{
		public string Variable { get; set; }

		protected override void DoRun(IShellContext context)
		{
			context.SetVariable(Variable, Path.GetTempFileName());
		}
	}
}
