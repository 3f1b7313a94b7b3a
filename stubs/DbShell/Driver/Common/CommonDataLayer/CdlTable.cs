// Stand-in for DbShell's CdlTable, CdlRow and CdlRowState: a page of rows with their original values and states, for tracking the grid's edits.
using System;
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public enum CdlRowState
	{
		Normal,
		Modified,
		Deleted,
	}

	public class CdlTable
	{
		public CdlTable(TableInfo structure)
		{
			Structure = structure;
		}

		public TableInfo Structure { get; private set; }
		public List<CdlRow> Rows { get; } = new List<CdlRow>();

		/// <summary>A new row of nulls (not yet in Rows).</summary>
		public CdlRow NewRow()
		{
			return new CdlRow(this, new object[Structure.ColumnCount]);
		}
	}

	public class CdlRow : CdlRecordBase
	{
		readonly CdlTable _table;
		readonly object[] _values;
		readonly ArrayDataRecord _original;
		CdlRowState _state;

		/// <summary>A row as loaded: the values are also its original values.</summary>
		public CdlRow(CdlTable table, object[] values)
		{
			_table = table;
			_values = values.Select(x => x is DBNull ? null : x).ToArray();
			_original = new ArrayDataRecord(table.Structure, (object[])_values.Clone());
		}

		public CdlTable Table
		{
			get { return _table; }
		}

		public override TableInfo Structure
		{
			get { return _table.Structure; }
		}

		public override int FieldCount
		{
			get { return _values.Length; }
		}

		/// <summary>The values as loaded, before any change.</summary>
		public ICdlRecord Original
		{
			get { return _original; }
		}

		/// <summary>Modified once a value differs from the original; Deleted stays until RevertChanges.</summary>
		public CdlRowState RowState
		{
			get { return _state; }
			set { _state = value; }
		}

		public override object GetValue(int i)
		{
			return _values[i];
		}

		public new object this[int i]
		{
			get { return _values[i]; }
			set
			{
				_values[i] = value is DBNull ? null : value;
				if (_state != CdlRowState.Deleted)
					_state = Enumerable.Range(0, _values.Length).Any(IsChanged) ? CdlRowState.Modified : CdlRowState.Normal;
			}
		}

		public bool IsChanged(int i)
		{
			return !ValueEquals(_values[i], _original.Values[i]);
		}

		/// <summary>Back to the original values and the Normal state.</summary>
		public void RevertChanges()
		{
			Array.Copy(_original.Values, _values, _values.Length);
			_state = CdlRowState.Normal;
		}

		static bool ValueEquals(object a, object b)
		{
			if (a is byte[] x && b is byte[] y)
				return x.SequenceEqual(y);
			return Equals(a, b);
		}
	}
}
