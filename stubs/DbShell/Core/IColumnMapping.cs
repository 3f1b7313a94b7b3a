// Stand-in for DbShell's IColumnMapping: one output column of a copy's column map and how its value is made from the input row.
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	public interface IColumnMapping
	{
		/// <summary>The output column (name and type), given the input rows' structure.</summary>
		ColumnInfo GetOutputColumn(TableInfo input, TableInfo output);
		/// <summary>Value of the output column for the current input row; rowIndex counts from 0.</summary>
		object GetValue(ICdlRecord input, long rowIndex, IShellContext context);
	}
}
