// Stand-in for DbShell's XmlReadInstructions: which elements of an XML file are rows (by element path) and where their column values are.
using System.Collections.Generic;

namespace DbShell.Core
{
	public class XmlReadInstructions
	{
		/// <summary>Name of the table (the row element's name).</summary>
		public string CollectionName { get; set; }
		/// <summary>Local names from the root to the row elements, separated by '/' (e.g. "orders/order").</summary>
		public string RowPath { get; set; }
		public List<XmlColumnInstruction> Columns { get; set; } = new List<XmlColumnInstruction>();
	}

	/// <summary>A column: an attribute ("@name") or a child element ("name") of the row element.</summary>
	public class XmlColumnInstruction
	{
		public string Name { get; set; }
		public string Source { get; set; }
	}
}
