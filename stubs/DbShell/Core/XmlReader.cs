// Stand-in for DbShell's XmlReader command: the rows of an XML file, read as its read instructions say.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	public class XmlReader : ITabularDataSource
	{
		public string File { get; set; }
		public List<XmlReadInstructions> Instructions { get; set; } = new List<XmlReadInstructions>();

		public TableInfo GetRowFormat(IShellContext context)
		{
			return XmlTableAnalyser.GetRowFormat(Instructions);
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			var structure = GetRowFormat(context);
			var doc = XDocument.Load(context.ResolveFile(context.Replace(File), ResolveFileMode.Input));
			var rows = new List<ICdlRecord>();
			foreach (var instr in Instructions)
			{
				foreach (var elem in doc.Root.DescendantsAndSelf().Where(e => XmlTableAnalyser.GetPath(e) == instr.RowPath))
				{
					var values = new object[structure.ColumnCount];
					foreach (var col in instr.Columns)
					{
						values[structure.Columns.FindIndex(c => c.Name == col.Name)] = col.Source.StartsWith("@")
							? elem.Attributes().FirstOrDefault(a => a.Name.LocalName == col.Source.Substring(1))?.Value
							: elem.Elements().FirstOrDefault(c => c.Name.LocalName == col.Source)?.Value;
					}
					rows.Add(new ArrayDataRecord(structure, values));
				}
			}
			return new CdlRecordsReader(structure, rows);
		}

		public override string ToString()
		{
			return File;
		}
	}
}
