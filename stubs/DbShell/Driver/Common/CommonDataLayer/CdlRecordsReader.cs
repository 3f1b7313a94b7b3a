// Stand-in for DbShell's in-memory CDL reader: an ICdlReader over a sequence of records (e.g. InMemoryTable or CdlTable rows).
using System.Collections.Generic;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public class CdlRecordsReader : CdlReaderBase
	{
		readonly TableInfo _structure;
		readonly IEnumerator<ICdlRecord> _rows;

		public CdlRecordsReader(TableInfo structure, IEnumerable<ICdlRecord> rows)
		{
			_structure = structure;
			_rows = rows.GetEnumerator();
		}

		public override TableInfo Structure
		{
			get { return _structure; }
		}

		public override object GetValue(int i)
		{
			var row = _rows.Current;
			return row == null || i >= row.FieldCount ? null : row.SafeGetValue(i);
		}

		public override bool Read()
		{
			return _rows.MoveNext();
		}

		public override void Dispose()
		{
			_rows.Dispose();
			base.Dispose();
		}
	}
}
