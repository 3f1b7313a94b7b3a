// Stand-in for DbShell's column map items: copy a column, a constant, NULL, the row number or an expression into an output column.
using System;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	/// <summary>Input column Name written as OutputName (Name when not set).</summary>
	public class MapColumn : IColumnMapping
	{
		public string Name { get; set; }
		public string OutputName { get; set; }

		public ColumnInfo GetOutputColumn(TableInfo input, TableInfo output)
		{
			var src = input.FindColumn(Name);
			if (src == null)
				throw new Exception("DBSH-00000 Column " + Name + " not found in the source");
			var res = src.CloneColumn(output);
			res.Name = OutputName ?? Name;
			return res;
		}

		public object GetValue(ICdlRecord input, long rowIndex, IShellContext context)
		{
			return input.SafeGetValue(input.GetOrdinal(Name));
		}
	}

	/// <summary>Fixed text (variables replaced) in column Name.</summary>
	public class MapConstant : IColumnMapping
	{
		public string Name { get; set; }
		public string Value { get; set; }

		public ColumnInfo GetOutputColumn(TableInfo input, TableInfo output)
		{
			return ColumnMaps.TextColumn(output, Name);
		}

		public object GetValue(ICdlRecord input, long rowIndex, IShellContext context)
		{
			return Value == null ? null : context.Replace(Value);
		}
	}

	public class MapNull : IColumnMapping
	{
		public string Name { get; set; }

		public ColumnInfo GetOutputColumn(TableInfo input, TableInfo output)
		{
			return ColumnMaps.TextColumn(output, Name);
		}

		public object GetValue(ICdlRecord input, long rowIndex, IShellContext context)
		{
			return null;
		}
	}

	/// <summary>Row number, the first row gets StartFrom.</summary>
	public class MapRowNumber : IColumnMapping
	{
		public string Name { get; set; }
		public int StartFrom { get; set; }

		public ColumnInfo GetOutputColumn(TableInfo input, TableInfo output)
		{
			return new ColumnInfo(output) { Name = Name, DataType = "int", NotNull = true };
		}

		public object GetValue(ICdlRecord input, long rowIndex, IShellContext context)
		{
			return (int)(StartFrom + rowIndex);
		}
	}

	/// <summary>Expression evaluated by the context, with the input row's columns as variables.</summary>
	public class MapValue : IColumnMapping
	{
		public string Name { get; set; }
		public string Expression { get; set; }

		public ColumnInfo GetOutputColumn(TableInfo input, TableInfo output)
		{
			return ColumnMaps.TextColumn(output, Name);
		}

		public object GetValue(ICdlRecord input, long rowIndex, IShellContext context)
		{
			for (int i = 0; i < input.FieldCount; i++)
			{
				context.SetVariable(input.GetName(i), input.SafeGetValue(i));
			}
			return context.Evaluate(Expression);
		}
	}

	static class ColumnMaps
	{
		internal static ColumnInfo TextColumn(TableInfo output, string name)
		{
			return new ColumnInfo(output) { Name = name, DataType = "nvarchar", Length = -1 };
		}
	}
}
