// Stand-in for DbShell's CsvWriter: writes CSV rows with a delimiter, quote, escape character and quoting mode.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Common.CommonDataLayer.CsvReading
{
	public class CsvWriter
	{
		readonly TextWriter _writer;
		readonly char _delimiter;
		readonly char _quote;
		readonly char _escape;
		readonly char _comment;
		readonly CsvQuotingMode _quoting;
		readonly string _newRow;
		readonly CdlValueFormatter _formatter;

		public CsvWriter(TextWriter writer, char delimiter, char quote, char escape, char comment, CsvQuotingMode quoting, string newRow, DataFormatSettings dataFormat)
		{
			_writer = writer;
			_delimiter = delimiter;
			_quote = quote;
			_escape = escape;
			_comment = comment;
			_quoting = quoting;
			_newRow = newRow;
			_formatter = new CdlValueFormatter(dataFormat);
		}

		public void WriteRow(IEnumerable<string> fields)
		{
			_writer.Write(string.Join(_delimiter.ToString(), fields.Select(Quote)));
			_writer.Write(_newRow);
		}

		/// <summary>A record's values, formatted per the data format settings.</summary>
		public void WriteRow(ICdlRecord record)
		{
			var fields = new List<string>();
			for (int i = 0; i < record.FieldCount; i++)
			{
				_formatter.ReadFrom(record.GetValue(i));
				fields.Add(_formatter.GetText());
			}
			WriteRow(fields);
		}

		string Quote(string field)
		{
			field = field ?? "";
			bool needed = _quoting == CsvQuotingMode.ForcedForAll
				|| field.IndexOfAny(new[] { _delimiter, _quote, _escape, '\r', '\n' }) >= 0
				|| (field.Length > 0 && (field[0] == _comment || char.IsWhiteSpace(field[0]) || char.IsWhiteSpace(field[field.Length - 1])));
			if (!needed)
				return field;
			var sb = new StringBuilder();
			sb.Append(_quote);
			foreach (char c in field)
			{
				if (c == _quote || (c == _escape && _escape != _quote))
					sb.Append(_escape);
				sb.Append(c);
			}
			sb.Append(_quote);
			return sb.ToString();
		}
	}
}
