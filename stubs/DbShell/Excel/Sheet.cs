// Stand-in for DbShell's Excel Sheet: one sheet of an open workbook as a table, read with its first row as the header, or written.
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;
using DbShell.Excel.ExcelModels;

namespace DbShell.Excel
{
	public class Sheet : ITabularDataSource, ITabularDataTarget
	{
		/// <summary>Name the workbook was opened under; empty for the current workbook.</summary>
		public string Name { get; set; }
		public string SheetName { get; set; }

		/// <summary>Structure of the sheet, or null when the workbook has no such sheet (yet).</summary>
		public TableInfo GetRowFormat(IShellContext context)
		{
			var model = ExcelModel.Find(context, Name);
			string sheet = context.Replace(SheetName);
			return model.GetSheetNames().Contains(sheet) ? model.GetSheetStructure(sheet) : null;
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			return ExcelModel.Find(context, Name).CreateReader(context.Replace(SheetName));
		}

		public void WriteRows(ICdlReader reader, IShellContext context, bool cleanTarget, bool allowBulkCopy)
		{
			ExcelModel.Find(context, Name).WriteSheet(context.Replace(SheetName), reader);
		}

		public override string ToString()
		{
			return SheetName;
		}
	}
}
