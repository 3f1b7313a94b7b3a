// Stand-in for DbShell's ArrayDataRecord: a record whose values live in an object array.
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public class ArrayDataRecord : CdlRecordBase
	{
		readonly TableInfo _structure;

		/// <summary>A record of nulls, one per column of the structure.</summary>
		public ArrayDataRecord(TableInfo structure)
			: this(structure, new object[structure.ColumnCount])
		{
		}

		public ArrayDataRecord(TableInfo structure, object[] values)
		{
			_structure = structure;
			Values = values;
		}

		/// <summary>The values (null for SQL NULL), by column index.</summary>
		public object[] Values { get; private set; }

		public override TableInfo Structure
		{
			get { return _structure; }
		}

		public override int FieldCount
		{
			get { return Values.Length; }
		}

		public override object GetValue(int i)
		{
			var v = Values[i];
			return v is System.DBNull ? null : v;
		}
	}
}
