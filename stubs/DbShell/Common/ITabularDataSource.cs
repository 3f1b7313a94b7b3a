// Stand-in for DbShell's ITabularDataSource: something that yields rows (table, query, file ...).
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Common
{
	public interface ITabularDataSource
	{
		TableInfo GetRowFormat(IShellContext context);
		ICdlReader CreateReader(IShellContext context);
	}
}
