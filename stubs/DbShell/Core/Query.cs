// Stand-in for DbShell's Query: rows of a SQL SELECT as a source.
using DbShell.Common;
using DbShell.Driver.Common.AbstractDb;

namespace DbShell.Core
{
	public class Query : TabularDatabaseObject
	{
		public string Text { get; set; }

		protected override string GetSelect(ISqlDialect dialect, IShellContext context)
		{
			return Text;
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
