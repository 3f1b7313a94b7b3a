using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.Relations
{
	/// <summary>
	/// Columns holding values of one key: the primary key column and the columns referring to it.
	/// </summary>
	public class ColumnFactorClass
	{
		public List<ColumnAppObject> Columns = new List<ColumnAppObject>();
		public ColumnAppObject PrimaryColumn;

		/// <summary>
		/// The column of the class in the given table or view, null when it has none.
		/// </summary>
		public ColumnAppObject ColumnOf(TableDataAppObject table)
		{
			return Columns.FirstOrDefault(x => x.TableDataAppObject == table);
		}
	}
}
