// Stand-in for DbShell's Table: rows of a database table as a source, and an existing table as a copy target.
using DbShell.Common;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	public class Table : TabularDatabaseObject, ITabularDataTarget
	{
		public string Schema { get; set; }
		public string Name { get; set; }

		protected override string GetSelect(ISqlDialect dialect, IShellContext context)
		{
			return "SELECT * FROM " + FormatName(dialect, LinkedInfo, Schema != null ? context.Replace(Schema) : null, context.Replace(Name));
		}

		public void WriteRows(ICdlReader reader, IShellContext context, bool cleanTarget, bool allowBulkCopy)
		{
			var provider = ConnectionProvider.Resolve(context, Connection);
			using (var conn = provider.Connect())
			{
				var table = ReadRowFormat(conn, provider.Factory, GetSelect(provider.Factory.CreateDialect(), context));
				table.FullName = new NameWithSchema(Schema != null ? context.Replace(Schema) : null, context.Replace(Name));
				InsertRows(conn, provider.Factory, table, reader, cleanTarget);
			}
		}

		public override string ToString()
		{
			return new NameWithSchema(Schema, Name).ToString();
		}
	}
}
