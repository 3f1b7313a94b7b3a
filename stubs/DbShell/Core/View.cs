// Stand-in for DbShell's View: rows of a database view as a source.
using DbShell.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	public class View : TabularDatabaseObject
	{
		public string Schema { get; set; }
		public string Name { get; set; }

		protected override string GetSelect(ISqlDialect dialect, IShellContext context)
		{
			return "SELECT * FROM " + FormatName(dialect, LinkedInfo, Schema != null ? context.Replace(Schema) : null, context.Replace(Name));
		}

		public override string ToString()
		{
			return new NameWithSchema(Schema, Name).ToString();
		}
	}
}
