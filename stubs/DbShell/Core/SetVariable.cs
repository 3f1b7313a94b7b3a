// Stand-in for DbShell's SetVariable: sets a context variable to an object or to a text (variables replaced).
using DbShell.Common;
using DbShell.Core.Utility;

namespace DbShell.Core
{
	public class SetVariable : RunnableBase
	{
		public string Name { get; set; }
		public object Value { get; set; }

		protected override void DoRun(IShellContext context)
		{
			var text = Value as string;
			context.SetVariable(Name, text != null ? context.Replace(text) : Value);
		}
	}
}
