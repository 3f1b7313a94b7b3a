/*
 * Holds the settings of a SQL script repeater: SourceMode is saved in an XML properties file and
 * CsvData in a companion file named by appending ".csv".
 */
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.ProjectItems
{
	public class SqlScriptRepeaterData
	{
		[XmlElem]
		public TabularDataEditorSourceMode SourceMode { get; set; }
        /// <summary>
        /// CsvData has no XmlElem mark; it lives only in the ".csv" file beside the properties
        /// file.
        /// </summary>
        public string CsvData;

		public void SaveToFile(string file)
		{
			XmlTool.SaveProperties(this, file);
			// A null CsvData is written as an empty CSV file, so the companion file always exists
			// after a save.
			System.IO.File.WriteAllText(file + ".csv", CsvData ?? "");
		}

		public static SqlScriptRepeaterData LoadFromFile(string file)
		{
			var res = new SqlScriptRepeaterData();
			XmlTool.LoadProperties(res, file);
			// A missing CSV file leaves CsvData null, while an empty file gives an empty string.
			if (System.IO.File.Exists(file + ".csv"))
				res.CsvData = System.IO.File.ReadAllText(file + ".csv");
			return res;
		}

		public static void DeleteRepeaterFile(string file)
		{
			if (System.IO.File.Exists(file))
				System.IO.File.Delete(file);
			if (System.IO.File.Exists(file + ".csv"))
				System.IO.File.Delete(file + ".csv");
		}
	}
}
