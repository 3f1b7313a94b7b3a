// Stand-in for DbShell's XmlTableAnalyser: finds the repeated elements of an XML file that hold rows, and their columns.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	public static class XmlTableAnalyser
	{
		internal static string GetPath(XElement elem)
		{
			return string.Join("/", elem.AncestorsAndSelf().Reverse().Select(x => x.Name.LocalName));
		}

		/// <summary>
		/// Row elements are those with attributes or text-only child elements, found at least twice under one path (or the
		/// only such path). singleTable: only the path with most elements.
		/// </summary>
		public static List<XmlReadInstructions> AnalyseFile(string file, bool singleTable)
		{
			var doc = XDocument.Load(file);
			var groups = doc.Root.DescendantsAndSelf()
				.Where(e => e.Attributes().Any(a => !a.IsNamespaceDeclaration) || e.Elements().Any(c => !c.HasElements))
				.GroupBy(GetPath)
				.ToList();
			if (groups.Any(g => g.Count() > 1))
				groups = groups.Where(g => g.Count() > 1).ToList();
			if (singleTable)
				groups = groups.OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Length).Take(1).ToList();
			var res = new List<XmlReadInstructions>();
			foreach (var group in groups)
			{
				string name = group.First().Name.LocalName;
				var instr = new XmlReadInstructions
				{
					CollectionName = res.Any(x => x.CollectionName == name) ? group.Key.Replace('/', '_') : name,
					RowPath = group.Key,
				};
				foreach (var elem in group)
				{
					foreach (var attr in elem.Attributes().Where(a => !a.IsNamespaceDeclaration))
						AddColumn(instr, attr.Name.LocalName, "@" + attr.Name.LocalName);
					foreach (var child in elem.Elements().Where(c => !c.HasElements))
						AddColumn(instr, child.Name.LocalName, child.Name.LocalName);
				}
				res.Add(instr);
			}
			return res;
		}

		static void AddColumn(XmlReadInstructions instr, string name, string source)
		{
			if (instr.Columns.Any(c => c.Source == source))
				return;
			string unique = name;
			for (int i = 2; instr.Columns.Any(c => c.Name == unique); i++)
				unique = name + "_" + i;
			instr.Columns.Add(new XmlColumnInstruction { Name = unique, Source = source });
		}

		/// <summary>Text columns of all the instructions (a name used by several appears once).</summary>
		public static TableInfo GetRowFormat(List<XmlReadInstructions> instructions)
		{
			var res = new TableInfo(null);
			foreach (var col in instructions.SelectMany(x => x.Columns))
			{
				if (res.FindColumn(col.Name) == null)
					res.Columns.Add(new ColumnInfo(res) { Name = col.Name, DataType = "nvarchar", Length = -1 });
			}
			return res;
		}
	}
}
