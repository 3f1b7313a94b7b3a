// Stand-in for DbShell's ExcelModel: an open .xlsx workbook (through ClosedXML) whose sheets are read and written as tables, the first row being the header.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Structure;

namespace DbShell.Excel.ExcelModels
{
	public class ExcelModel
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		readonly XLWorkbook _workbook;
		readonly string _file;
		bool _modified;

		ExcelModel(XLWorkbook workbook, string file, bool modified)
		{
			_workbook = workbook;
			_file = file;
			_modified = modified;
		}

		/// <summary>File the workbook is saved to on Close.</summary>
		public string FileName
		{
			get { return _file; }
		}

		public DataFormatSettings DataFormat { get; set; }

		/// <summary>Opened in the system's spreadsheet program after Close (NewWindow).</summary>
		internal bool OpenAfterClose { get; set; }

		public static ExcelModel OpenFile(string file)
		{
			return new ExcelModel(new XLWorkbook(file), file, false);
		}

		/// <summary>A new, empty workbook, saved to the file on Close.</summary>
		public static ExcelModel CreateFile(string file)
		{
			return new ExcelModel(new XLWorkbook(), file, true);
		}

		public List<string> GetSheetNames()
		{
			return _workbook.Worksheets.Select(x => x.Name).ToList();
		}

		/// <summary>Columns named by the header row, typed by their values (int, bigint, float, bit, datetime, else nvarchar).</summary>
		public TableInfo GetSheetStructure(string sheet)
		{
			var res = new TableInfo(null);
			var ws = _workbook.Worksheet(sheet);
			var range = ws.RangeUsed();
			if (range == null) return res;
			int firstRow = range.FirstRow().RowNumber(), lastRow = range.LastRow().RowNumber();
			for (int c = range.FirstColumn().ColumnNumber(); c <= range.LastColumn().ColumnNumber(); c++)
			{
				string name = ws.Cell(firstRow, c).Value.ToString(Inv).Trim();
				if (name == "") name = "Column" + c;
				string unique = name;
				for (int i = 2; res.FindColumn(unique) != null; i++) unique = name + i;
				var values = Enumerable.Range(firstRow + 1, Math.Max(lastRow - firstRow, 0)).Select(r => ws.Cell(r, c).Value).Where(v => !v.IsBlank).ToList();
				var col = new ColumnInfo(res) { Name = unique, DataType = "nvarchar", Length = -1 };
				if (values.Count > 0 && values.All(v => v.IsNumber))
				{
					var nums = values.Select(v => v.GetNumber()).ToList();
					if (nums.All(x => x == Math.Floor(x) && Math.Abs(x) < 1e15))
						col.DataType = nums.All(x => x >= Int32.MinValue && x <= Int32.MaxValue) ? "int" : "bigint";
					else
						col.DataType = "float";
				}
				else if (values.Count > 0 && values.All(v => v.IsBoolean)) col.DataType = "bit";
				else if (values.Count > 0 && values.All(v => v.IsDateTime)) col.DataType = "datetime";
				else
				{
					int len = values.Select(v => CellText(v).Length).DefaultIfEmpty(1).Max();
					if (len <= 4000) col.Length = Math.Max(len, 1);
				}
				res.Columns.Add(col);
			}
			return res;
		}

		static string CellText(XLCellValue v)
		{
			if (v.IsText) return v.GetText();
			if (v.IsNumber) return v.GetNumber().ToString("R", Inv);
			if (v.IsDateTime) return v.GetDateTime().ToString("s", Inv);
			return v.ToString(Inv);
		}

		/// <summary>Rows of the sheet below the header, values converted to the types of GetSheetStructure.</summary>
		internal ICdlReader CreateReader(string sheet)
		{
			var structure = GetSheetStructure(sheet);
			return new CdlRecordsReader(structure, ReadRows(sheet, structure));
		}

		IEnumerable<ICdlRecord> ReadRows(string sheet, TableInfo structure)
		{
			var ws = _workbook.Worksheet(sheet);
			var range = ws.RangeUsed();
			if (range == null) yield break;
			int firstCol = range.FirstColumn().ColumnNumber();
			for (int r = range.FirstRow().RowNumber() + 1; r <= range.LastRow().RowNumber(); r++)
			{
				var values = new object[structure.ColumnCount];
				for (int i = 0; i < values.Length; i++)
				{
					var v = ws.Cell(r, firstCol + i).Value;
					if (v.IsBlank) continue;
					switch (structure.Columns[i].DataType)
					{
						case "int": values[i] = (int)v.GetNumber(); break;
						case "bigint": values[i] = (long)v.GetNumber(); break;
						case "float": values[i] = v.GetNumber(); break;
						case "bit": values[i] = v.GetBoolean(); break;
						case "datetime": values[i] = v.GetDateTime(); break;
						default: values[i] = CellText(v); break;
					}
				}
				yield return new ArrayDataRecord(structure, values);
			}
		}

		/// <summary>Writes the reader's rows into the sheet (replacing a sheet of that name), its column names as the header row.</summary>
		internal void WriteSheet(string sheet, ICdlReader reader)
		{
			var name = new string((sheet ?? "Sheet").Select(ch => "[]:*?/\\".IndexOf(ch) >= 0 ? '_' : ch).ToArray()).Trim('\'');
			if (name.Length > 31) name = name.Substring(0, 31);
			if (name == "") name = "Sheet" + (_workbook.Worksheets.Count + 1);
			if (_workbook.Worksheets.Contains(name)) _workbook.Worksheets.Delete(name);
			var ws = _workbook.Worksheets.Add(name);
			_modified = true;
			var structure = reader.Structure;
			for (int c = 0; c < structure.ColumnCount; c++)
			{
				ws.Cell(1, c + 1).Value = structure.Columns[c].Name;
				ws.Cell(1, c + 1).Style.Font.Bold = true;
			}
			var formatter = new CdlValueFormatter(DataFormat);
			int row = 2;
			while (reader.Read())
			{
				for (int c = 0; c < structure.ColumnCount; c++)
				{
					ws.Cell(row, c + 1).Value = ToCellValue(reader.IsDBNull(c) ? null : reader.GetValue(c), formatter);
				}
				row++;
			}
		}

		static XLCellValue ToCellValue(object value, CdlValueFormatter formatter)
		{
			switch (value)
			{
				case null: return Blank.Value;
				case string s: return s.Length > 32767 ? s.Substring(0, 32767) : s;
				case bool b: return b;
				case DateTime dt: return dt;
				case TimeSpan ts: return ts;
				case byte _: case sbyte _: case short _: case ushort _: case int _: case uint _: case long _: case ulong _: case float _: case double _: case decimal _:
					return Convert.ToDouble(value, Inv);
			}
			formatter.ReadFrom(value);
			return formatter.GetText();
		}

		/// <summary>Saves the workbook if it was created or written into, and releases it.</summary>
		public void Close()
		{
			if (_modified) _workbook.SaveAs(_file);
			_workbook.Dispose();
		}

		/// <summary>Key of a workbook opened under a name in a shell context (null name: the last one opened or created).</summary>
		internal static string VariableName(string name)
		{
			return "excel-workbook:" + (name ?? "");
		}

		internal void Register(IShellContext context, string name)
		{
			if (name != null) context.SetVariable(VariableName(name), this);
			context.SetVariable(VariableName(null), this);
		}

		internal static ExcelModel Find(IShellContext context, string name)
		{
			var res = context.GetVariable(VariableName(name)) as ExcelModel;
			if (res == null) throw new InvalidOperationException("Excel workbook is not open: " + (name ?? "(current)"));
			return res;
		}
	}
}
