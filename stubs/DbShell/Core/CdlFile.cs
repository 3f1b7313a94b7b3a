// Stand-in for DbShell's CdlFile: the local storage file (.cdl) - an XML text file with the row structure followed by the typed rows.
using System.IO;
using System.Xml;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	/// <summary>&lt;Cdl&gt;&lt;Structure .../&gt;&lt;Rows&gt; rows as InMemoryTable saves them &lt;/Rows&gt;&lt;/Cdl&gt;; kept as text, so a project can read and save it back.</summary>
	public class CdlFile : ITabularDataSource, ITabularDataTarget
	{
		public string Name { get; set; }

		string GetPath(IShellContext context, ResolveFileMode mode)
		{
			return context.ResolveFile(context.Replace(Name), mode);
		}

		/// <summary>The stored structure; as a target, null while the file does not exist.</summary>
		public TableInfo GetRowFormat(IShellContext context)
		{
			string path = GetPath(context, ResolveFileMode.Input);
			if (!File.Exists(path))
				return null;
			return ReadStructure(Load(path));
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			var doc = Load(GetPath(context, ResolveFileMode.Input));
			var structure = ReadStructure(doc);
			var table = new InMemoryTable(structure, doc.DocumentElement["Rows"]);
			return new CdlRecordsReader(structure, table.Rows);
		}

		public void WriteRows(ICdlReader reader, IShellContext context, bool cleanTarget, bool allowBulkCopy)
		{
			var structure = reader.Structure ?? new TableInfo(null);
			var doc = new XmlDocument();
			var root = doc.AppendChild(doc.CreateElement("Cdl"));
			structure.SaveToXml((XmlElement)root.AppendChild(doc.CreateElement("Structure")));
			new InMemoryTable(structure, reader).SaveToXml((XmlElement)root.AppendChild(doc.CreateElement("Rows")));
			// \r in values is written as &#xD;, so values come back exactly
			var settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize };
			using (var xw = XmlWriter.Create(GetPath(context, ResolveFileMode.Output), settings))
			{
				doc.Save(xw);
			}
		}

		static XmlDocument Load(string path)
		{
			// whitespace kept: it may be a value (e.g. a string of spaces)
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.Load(path);
			if (doc.DocumentElement?.Name != "Cdl")
				throw new System.Exception("DBSH-00000 Not a CDL file: " + path);
			return doc;
		}

		static TableInfo ReadStructure(XmlDocument doc)
		{
			var res = new TableInfo(null);
			var xml = doc.DocumentElement["Structure"];
			if (xml != null)
				res.LoadFromXml(xml);
			return res;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
