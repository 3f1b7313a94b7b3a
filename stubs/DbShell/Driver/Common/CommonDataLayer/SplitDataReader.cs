// Stand-in for DbShell's SplitDataReader: a reader giving one row per part of a column's text split by a separator, the other columns repeated.
using System;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public class SplitDataReader : CdlReaderBase
	{
		readonly ICdlReader _source;
		readonly int _columnIndex;
		readonly string _separator;
		object[] _values;
		string[] _parts;
		int _partIndex;

		public SplitDataReader(ICdlReader source, int columnIndex, string separator)
		{
			_source = source;
			_columnIndex = columnIndex;
			_separator = separator;
		}

		public override TableInfo Structure
		{
			get { return _source.Structure; }
		}

		public override int FieldCount
		{
			get { return _source.FieldCount; }
		}

		public override object GetValue(int i)
		{
			return i == _columnIndex ? _parts[_partIndex] : _values[i];
		}

		public override bool Read()
		{
			if (_parts != null && _partIndex + 1 < _parts.Length)
			{
				_partIndex++;
				return true;
			}
			if (!_source.Read())
				return false;
			_values = new object[_source.FieldCount];
			_source.GetValues(_values);
			string text = _source.SafeString(_columnIndex);
			// a NULL cell stays one NULL row
			_parts = text == null ? new string[] { null } : text.Split(new[] { _separator }, StringSplitOptions.None);
			_partIndex = 0;
			return true;
		}

		public override void Dispose()
		{
			_source.Dispose();
			base.Dispose();
		}
	}
}
