// Stand-in for DbShell's ColumnMapper: a row source giving another source's rows through a column map.
using System.Collections.Generic;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	public class ColumnMapper : ITabularDataSource
	{
		public ITabularDataSource Source { get; set; }
		public List<IColumnMapping> ColumnMap { get; set; } = new List<IColumnMapping>();

		public TableInfo GetRowFormat(IShellContext context)
		{
			return MappedReader.GetOutputStructure(Source.GetRowFormat(context), ColumnMap);
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			return new MappedReader(Source.CreateReader(context), ColumnMap, context);
		}

		public override string ToString()
		{
			return Source?.ToString();
		}
	}

	/// <summary>The rows of an input reader, each output column made by its column map item.</summary>
	class MappedReader : CdlReaderBase
	{
		readonly ICdlReader _input;
		readonly List<IColumnMapping> _map;
		readonly IShellContext _context;
		readonly TableInfo _structure;
		readonly object[] _values;
		long _rowIndex = -1;

		public MappedReader(ICdlReader input, List<IColumnMapping> map, IShellContext context)
		{
			_input = input;
			_map = map;
			// expressions set the row's columns as variables: keep them out of the caller's scope
			_context = context.CreateChildContext();
			_structure = GetOutputStructure(input.Structure, map);
			_values = new object[map.Count];
		}

		internal static TableInfo GetOutputStructure(TableInfo input, List<IColumnMapping> map)
		{
			var res = new TableInfo(null);
			foreach (var item in map)
			{
				if (item != null) res.Columns.Add(item.GetOutputColumn(input, res));
			}
			return res;
		}

		public override TableInfo Structure
		{
			get { return _structure; }
		}

		public override bool Read()
		{
			if (!_input.Read())
				return false;
			_rowIndex++;
			int i = 0;
			foreach (var item in _map)
			{
				if (item != null) _values[i++] = item.GetValue(_input, _rowIndex, _context);
			}
			return true;
		}

		public override object GetValue(int i)
		{
			return _values[i];
		}

		public override void Dispose()
		{
			_input.Dispose();
			base.Dispose();
		}
	}
}
