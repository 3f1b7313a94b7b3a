// Stand-in for DbShell's data reader adapter: an ICdlReader over an ADO.NET IDataReader (e.g. a DbDataReader of a connection).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public class DataReaderAdapter : CdlReaderBase
	{
		readonly IDataReader _reader;
		readonly bool _leaveOpen;
		TableInfo _structure;
		int[] _ordinals;

		/// <summary>leaveOpen: disposing this adapter leaves the ADO.NET reader open (its owner moves it on with NextResult).</summary>
		public DataReaderAdapter(IDataReader reader, bool leaveOpen)
		{
			_reader = reader;
			_leaveOpen = leaveOpen;
			LoadStructure();
		}

		public override TableInfo Structure
		{
			get { return _structure; }
		}

		public override int FieldCount
		{
			get { return _ordinals.Length; }
		}

		public override int RecordsAffected
		{
			get { return _reader.RecordsAffected; }
		}

		/// <summary>The visible columns of the current result (hidden key columns of CommandBehavior.KeyInfo are left out); null structure for no columns.</summary>
		void LoadStructure()
		{
			_structure = null;
			_ordinals = new int[0];
			if (_reader.IsClosed || _reader.FieldCount == 0)
				return;
			if (_reader is DbDataReader db)
			{
				var info = db.GetQueryResultInfo();
				_structure = info.ToTableInfo(true);
				var ords = new List<int>();
				var schema = db.GetSchemaTable();
				for (int i = 0; i < _reader.FieldCount; i++)
				{
					bool hidden = schema != null && schema.Columns.Contains("IsHidden") && i < schema.Rows.Count && schema.Rows[i]["IsHidden"] is bool h && h;
					if (!hidden) ords.Add(i);
				}
				_ordinals = ords.Count == _structure.ColumnCount ? ords.ToArray() : CreateRange(_structure.ColumnCount);
				return;
			}
			_structure = new TableInfo(null);
			for (int i = 0; i < _reader.FieldCount; i++)
			{
				_structure.Columns.Add(new ColumnInfo(_structure) { Name = _reader.GetName(i), DataType = _reader.GetDataTypeName(i) });
			}
			_ordinals = CreateRange(_reader.FieldCount);
		}

		static int[] CreateRange(int count)
		{
			var res = new int[count];
			for (int i = 0; i < count; i++) res[i] = i;
			return res;
		}

		public override object GetValue(int i)
		{
			int ord = _ordinals[i];
			object res;
			try
			{
				res = _reader.GetValue(ord);
			}
			catch (Exception) when (!_reader.IsDBNull(ord))
			{
				// provider-specific values whose type is not loadable here (e.g. SQL Server spatial types): raw bytes
				var len = _reader.GetBytes(ord, 0, null, 0, 0);
				var buf = new byte[len];
				_reader.GetBytes(ord, 0, buf, 0, (int)len);
				res = buf;
			}
			return res is DBNull ? null : res;
		}

		public override bool Read()
		{
			return _reader.Read();
		}

		public override bool NextResult()
		{
			bool res = _reader.NextResult();
			LoadStructure();
			return res;
		}

		public override void Dispose()
		{
			if (!_leaveOpen && !IsClosed)
				_reader.Dispose();
			base.Dispose();
		}
	}
}
