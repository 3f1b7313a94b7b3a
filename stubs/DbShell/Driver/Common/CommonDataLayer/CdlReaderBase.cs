// Stand-in for DbShell's CDL reader base: the IDataReader side of an ICdlReader (derive and supply Structure, GetValue and Read).
using System.Data;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public abstract class CdlReaderBase : CdlRecordBase, ICdlReader
	{
		bool _closed;

		/// <summary>Moves to the next row; false at the end of the result set.</summary>
		public abstract bool Read();

		/// <summary>Moves to the next result set (Structure changes); false when there is none. One result set by default.</summary>
		public virtual bool NextResult()
		{
			return false;
		}

		public virtual int Depth
		{
			get { return 0; }
		}

		public bool IsClosed
		{
			get { return _closed; }
		}

		public virtual int RecordsAffected
		{
			get { return -1; }
		}

		public void Close()
		{
			Dispose();
		}

		public virtual void Dispose()
		{
			_closed = true;
		}

		/// <summary>ColumnName, ColumnOrdinal, DataType, AllowDBNull and DataTypeName of the current result set.</summary>
		public DataTable GetSchemaTable()
		{
			var res = new DataTable("SchemaTable");
			res.Columns.Add("ColumnName", typeof(string));
			res.Columns.Add("ColumnOrdinal", typeof(int));
			res.Columns.Add("DataType", typeof(System.Type));
			res.Columns.Add("AllowDBNull", typeof(bool));
			res.Columns.Add("DataTypeName", typeof(string));
			for (int i = 0; i < FieldCount; i++)
			{
				res.Rows.Add(GetName(i), i, GetFieldType(i), !Structure.Columns[i].NotNull, Structure.Columns[i].DataType);
			}
			return res;
		}
	}
}
