// Stand-in for DbShell's CdlDataColumnInfo: the base table and table column that a result column comes from.
using System;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public class CdlDataColumnInfo
	{
		/// <summary>Base table of the column; null for a computed column.</summary>
		public NameWithSchema TableName { get; set; }
		public string TableColumnName { get; set; }

		/// <summary>Same table name (ignoring case); a missing schema on either side matches any schema.</summary>
		public bool MatchTableName(NameWithSchema name)
		{
			if (TableName == null || name == null)
				return false;
			if (!String.Equals(TableName.Name, name.Name, StringComparison.OrdinalIgnoreCase))
				return false;
			return TableName.Schema == null || name.Schema == null || String.Equals(TableName.Schema, name.Schema, StringComparison.OrdinalIgnoreCase);
		}
	}
}
