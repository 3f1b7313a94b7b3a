// Stand-in for DbShell's CsvFile: a CSV file as a row source (streaming reader) and as a copy target (through CsvWriter).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonDataLayer.CsvReading;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace DbShell.Core
{
	public class CsvFile : ITabularDataSource, ITabularDataTarget
	{
		public string Name { get; set; }
		public char Delimiter { get; set; } = ',';
		public char Quote { get; set; } = '"';
		/// <summary>Character that makes the next one literal inside quotes (same as Quote = doubled quotes).</summary>
		public char Escape { get; set; } = '"';
		/// <summary>Lines starting with it are skipped; '\0' = none.</summary>
		public char Comment { get; set; }
		public bool HasHeaders { get; set; } = true;
		/// <summary>Unquoted values lose their leading and trailing spaces.</summary>
		public bool TrimSpaces { get; set; }
		public CsvQuotingMode QuotingMode { get; set; }
		public Encoding Encoding { get; set; } = new UTF8Encoding(false);
		/// <summary>How values are written as text.</summary>
		public DataFormatSettings DataFormat { get; set; }

		string GetPath(IShellContext context, ResolveFileMode mode)
		{
			return context.ResolveFile(context.Replace(Name), mode);
		}

		/// <summary>The most consistent of , ; tab | over the first lines of the file (',' when none is found).</summary>
		public char DetectDelimiter(IShellContext context)
		{
			var lines = File.ReadLines(GetPath(context, ResolveFileMode.Input), Encoding ?? Encoding.UTF8).Where(x => x.Trim() != "").Take(20).ToList();
			char best = ',';
			int bestScore = 0;
			foreach (char c in new[] { ',', ';', '\t', '|' })
			{
				var counts = lines.Select(l => l.Count(x => x == c)).ToList();
				if (counts.Count == 0 || counts[0] == 0)
					continue;
				int score = counts.Count(x => x == counts[0]) * 1000 + counts[0];
				if (score > bestScore)
				{
					best = c;
					bestScore = score;
				}
			}
			return best;
		}

		/// <summary>A reader of CSV text with this file's settings; the first record gives the columns.</summary>
		public ICdlReader CreateBufferCsvReader(TextReader reader)
		{
			return new CsvReader(reader, this);
		}

		/// <summary>Columns of the file; as a target, null while the file does not exist.</summary>
		public TableInfo GetRowFormat(IShellContext context)
		{
			if (!File.Exists(GetPath(context, ResolveFileMode.Input)))
				return null;
			using (var reader = CreateReader(context))
			{
				return reader.Structure;
			}
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			return CreateBufferCsvReader(new StreamReader(GetPath(context, ResolveFileMode.Input), Encoding ?? Encoding.UTF8, true));
		}

		public void WriteRows(ICdlReader reader, IShellContext context, bool cleanTarget, bool allowBulkCopy)
		{
			string path = GetPath(context, ResolveFileMode.Output);
			context.OutputMessage("Writing " + path);
			using (var tw = new StreamWriter(path, false, Encoding ?? Encoding.UTF8))
			{
				var writer = new CsvWriter(tw, Delimiter, Quote, Escape, Comment, QuotingMode, "\r\n", DataFormat ?? new DataFormatSettings());
				if (HasHeaders)
					writer.WriteRow(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));
				while (reader.Read())
					writer.WriteRow(reader);
			}
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>Streaming CSV parser: quoted values may hold delimiters, quotes (doubled or escaped) and line breaks.</summary>
		class CsvReader : CdlReaderBase
		{
			readonly TextReader _reader;
			readonly CsvFile _file;
			readonly TableInfo _structure = new TableInfo(null);
			List<string> _pending;
			List<string> _current;

			public CsvReader(TextReader reader, CsvFile file)
			{
				_reader = reader;
				_file = file;
				var first = ReadRecord() ?? new List<string>();
				var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				for (int i = 0; i < first.Count; i++)
				{
					string name = _file.HasHeaders && !String.IsNullOrWhiteSpace(first[i]) ? first[i].Trim() : "Column" + (i + 1);
					string unique = name;
					for (int n = 2; !names.Add(unique); n++) unique = name + "_" + n;
					_structure.Columns.Add(new ColumnInfo(_structure) { Name = unique, DataType = "nvarchar", Length = -1 });
				}
				if (!_file.HasHeaders && first.Count > 0)
					_pending = first;
			}

			public override TableInfo Structure
			{
				get { return _structure; }
			}

			public override bool Read()
			{
				_current = _pending ?? ReadRecord();
				_pending = null;
				return _current != null;
			}

			public override object GetValue(int i)
			{
				return i < _current.Count ? _current[i] : null;
			}

			/// <summary>Next record's values (null for an empty unquoted value); null at the end. Empty and comment lines are skipped.</summary>
			List<string> ReadRecord()
			{
				var res = new List<string>();
				var sb = new StringBuilder();
				bool inQuotes = false, quoted = false, any = false;
				while (true)
				{
					int ch = _reader.Read();
					if (ch < 0)
						break;
					char c = (char)ch;
					if (!any && !inQuotes && (c == '\r' || c == '\n' || (_file.Comment != '\0' && c == _file.Comment)))
					{
						// empty line, or a comment line skipped to its end
						if (c != '\r' && c != '\n') _reader.ReadLine();
						continue;
					}
					any = true;
					if (inQuotes)
					{
						if (c == _file.Escape && _file.Escape != _file.Quote && _reader.Peek() >= 0)
							sb.Append((char)_reader.Read());
						else if (c == _file.Quote && _reader.Peek() == _file.Quote)
							sb.Append((char)_reader.Read());
						else if (c == _file.Quote)
							inQuotes = false;
						else
							sb.Append(c);
					}
					else if (c == _file.Quote && !quoted && sb.ToString().Trim() == "")
					{
						inQuotes = quoted = true;
						sb.Clear();
					}
					else if (c == _file.Delimiter)
					{
						res.Add(EndValue(sb, quoted));
						quoted = false;
					}
					else if (c == '\r' || c == '\n')
					{
						if (c == '\r' && _reader.Peek() == '\n') _reader.Read();
						break;
					}
					else if (!quoted)
					{
						sb.Append(c);
					}
				}
				if (!any)
					return null;
				res.Add(EndValue(sb, quoted));
				return res;
			}

			string EndValue(StringBuilder sb, bool quoted)
			{
				string value = sb.ToString();
				sb.Clear();
				if (quoted)
					return value;
				if (_file.TrimSpaces)
					value = value.Trim();
				return value == "" ? null : value;
			}

			public override void Dispose()
			{
				_reader.Dispose();
				base.Dispose();
			}
		}
	}
}
