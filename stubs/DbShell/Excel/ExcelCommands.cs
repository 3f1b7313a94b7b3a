// Stand-in for DbShell's Excel commands Open, Create, NewWindow and Close: open, create and save workbooks in the shell context under a name.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using DbShell.Common;
using DbShell.Core.Utility;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Excel.ExcelModels;

namespace DbShell.Excel
{
	/// <summary>Opens an existing workbook for reading its sheets; it becomes the current workbook too.</summary>
	public class Open : RunnableBase
	{
		public string Name { get; set; }
		public string File { get; set; }
		public DataFormatSettings DataFormat { get; set; }

		protected override void DoRun(IShellContext context)
		{
			var model = ExcelModel.OpenFile(context.ResolveFile(context.Replace(File), ResolveFileMode.Input));
			model.DataFormat = DataFormat;
			model.Register(context, Name);
		}
	}

	/// <summary>Creates a new workbook, saved to File by Close; it becomes the current workbook.</summary>
	public class Create : RunnableBase
	{
		public string Name { get; set; }
		public string File { get; set; }
		public DataFormatSettings DataFormat { get; set; }

		protected override void DoRun(IShellContext context)
		{
			var model = ExcelModel.CreateFile(context.ResolveFile(context.Replace(File), ResolveFileMode.Output));
			model.DataFormat = DataFormat;
			model.Register(context, Name);
		}
	}

	/// <summary>Creates a new workbook in a temporary file; Close saves it and opens it in the system's spreadsheet program.</summary>
	public class NewWindow : RunnableBase
	{
		public DataFormatSettings DataFormat { get; set; }

		protected override void DoRun(IShellContext context)
		{
			string dir = Path.Combine(Path.GetTempPath(), "excel-export");
			Directory.CreateDirectory(dir);
			var model = ExcelModel.CreateFile(Path.Combine(dir, "data-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".xlsx"));
			model.DataFormat = DataFormat;
			model.OpenAfterClose = true;
			model.Register(context, null);
		}
	}

	/// <summary>Saves (when created or written into) and closes the named workbook, or the current one when Name is empty.</summary>
	public class Close : RunnableBase
	{
		public string Name { get; set; }

		protected override void DoRun(IShellContext context)
		{
			var model = ExcelModel.Find(context, Name);
			model.Close();
			if (Name != null) context.SetVariable(ExcelModel.VariableName(Name), null);
			if (context.GetVariable(ExcelModel.VariableName(null)) == model) context.SetVariable(ExcelModel.VariableName(null), null);
			if (!model.OpenAfterClose) return;
			try
			{
				Process.Start(new ProcessStartInfo(model.FileName) { UseShellExecute = true });
			}
			catch (Win32Exception)
			{
				context.OutputMessage("Workbook saved to " + model.FileName);
			}
		}
	}
}
