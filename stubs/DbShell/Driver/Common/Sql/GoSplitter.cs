// Stand-in for DbShell's GoSplitter: splits a script into batches at lines consisting of GO.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DbShell.Driver.Common.Sql
{
	public class GoSplitterItem
	{
		public string Data;
		/// <summary>Zero-based line of the script where the batch starts.</summary>
		public int StartLine;

		public static implicit operator string(GoSplitterItem item)
		{
			return item?.Data;
		}

		public override string ToString()
		{
			return Data;
		}
	}

	public static class GoSplitter
	{
		public static IEnumerable<GoSplitterItem> GoSplit(string sql)
		{
			var reader = new StringReader(sql ?? "");
			var sb = new StringBuilder();
			int line = 0, start = 0;
			string text;
			while ((text = reader.ReadLine()) != null)
			{
				if (text.Trim().ToUpperInvariant() == "GO")
				{
					yield return new GoSplitterItem { Data = sb.ToString(), StartLine = start };
					sb.Clear();
					start = line + 1;
				}
				else
				{
					sb.Append(text);
					sb.Append('\n');
				}
				line++;
			}
			if (sb.Length > 0)
			{
				yield return new GoSplitterItem { Data = sb.ToString(), StartLine = start };
			}
		}
	}
}
