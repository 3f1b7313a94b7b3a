// Stand-in for DbShell's ITabularDataTarget: something rows are copied into (table, file ...).
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Common
{
	public interface ITabularDataTarget
	{
		/// <summary>Row format of the target, or null when the target does not exist yet (a file to be written).</summary>
		TableInfo GetRowFormat(IShellContext context);
		/// <summary>Writes all rows of the reader (its Structure gives the columns, already mapped to the target's names).
		/// cleanTarget: remove existing rows first; allowBulkCopy: a database target may use bulk insert.</summary>
		void WriteRows(ICdlReader reader, IShellContext context, bool cleanTarget, bool allowBulkCopy);
	}
}
