// Stand-in for DbShell's HtmlWriter: writes rows of text as an HTML table (header from the column names).
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace DbShell.Html
{
	public class HtmlWriter
	{
		readonly TextWriter _writer;

		/// <summary>Starts the table and writes the header row.</summary>
		public HtmlWriter(TextWriter writer, IEnumerable<string> columns)
		{
			_writer = writer;
			_writer.Write("<table>\r\n");
			WriteRow("th", columns);
		}

		/// <summary>One table row of the given cell texts.</summary>
		public void Write(IEnumerable<string> values)
		{
			WriteRow("td", values);
		}

		void WriteRow(string cellTag, IEnumerable<string> values)
		{
			_writer.Write("<tr>");
			foreach (var value in values)
			{
				_writer.Write("<" + cellTag + ">" + WebUtility.HtmlEncode(value ?? "") + "</" + cellTag + ">");
			}
			_writer.Write("</tr>\r\n");
		}
	}
}
