// Stand-in for DbShell's LoadReferencesDefinition: rows of Table whose Column references loaded rows of RefTable.
using DbShell.Driver.Common.Structure;

namespace DbShell.DataSet.DataSetModels
{
	public class LoadReferencesDefinition
	{
		public NameWithSchema Table { get; set; }
		public string Column { get; set; }
		public NameWithSchema RefTable { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as LoadReferencesDefinition;
			return other != null && other.Table == Table && other.Column == Column && other.RefTable == RefTable;
		}

		public override int GetHashCode()
		{
			return (Table?.GetHashCode() ?? 0) ^ (Column?.GetHashCode() ?? 0) ^ (RefTable?.GetHashCode() ?? 0);
		}

		public override string ToString()
		{
			return $"{Table}.{Column} -> {RefTable}";
		}
	}
}
