// Stand-in for DbShell's DbfFile: a dBase III file (fields C, N, F, D, L) read and written as a tabular data source and target.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace DbShell.Dbf
{
	public class DbfFile : ITabularDataSource, ITabularDataTarget
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		/// <summary>File name (relative names are resolved against the script's directory).</summary>
		public string Name { get; set; }

		/// <summary>Encoding of the texts (and field names); UTF-8 when not set.</summary>
		[TypeConverter(typeof(EncodingTypeConverter))]
		public Encoding Encoding { get; set; }

		/// <summary>How values that dBase can't hold natively (date with time, binary ...) are written as text.</summary>
		public DataFormatSettings DataFormat { get; set; }

		Encoding Enc
		{
			get { return Encoding ?? Encoding.UTF8; }
		}

		class Field
		{
			public string Name;
			public char Type;
			public int Length;
			public int Decimals;
			public int Offset;
		}

		public TableInfo GetRowFormat(IShellContext context)
		{
			var file = context.ResolveFile(context.Replace(Name), ResolveFileMode.Input);
			return File.Exists(file) ? ReadStructure(file, Enc) : null;
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			var file = context.ResolveFile(context.Replace(Name), ResolveFileMode.Input);
			return new CdlRecordsReader(ReadStructure(file, Enc), ReadRecords(file));
		}

		/// <summary>Structure of a .dbf file (e.g. the attribute table of a shape file).</summary>
		internal static TableInfo ReadStructure(string file, Encoding encoding)
		{
			using (var fr = new BinaryReader(File.OpenRead(file)))
			{
				return CreateStructure(ReadHeader(fr, encoding, out _, out _, out _));
			}
		}

		static List<Field> ReadHeader(BinaryReader fr, Encoding encoding, out int count, out int headerLength, out int recordLength)
		{
			fr.ReadBytes(4); // version, date of last update
			count = fr.ReadInt32();
			headerLength = fr.ReadInt16();
			recordLength = fr.ReadInt16();
			fr.ReadBytes(20);
			var res = new List<Field>();
			int offset = 1; // after the deleted flag
			while (fr.BaseStream.Position + 32 <= headerLength)
			{
				var desc = fr.ReadBytes(32);
				if (desc[0] == 0x0D) break;
				int nameLen = Array.IndexOf(desc, (byte)0, 0, 11);
				var fld = new Field
				{
					Name = encoding.GetString(desc, 0, nameLen < 0 ? 11 : nameLen).Trim(),
					Type = (char)desc[11],
					Length = desc[16],
					Decimals = desc[17],
					Offset = offset,
				};
				// character fields longer than 255 keep the high byte of the length in the decimal count
				if (fld.Type == 'C') fld.Length += fld.Decimals * 256;
				offset += fld.Length;
				res.Add(fld);
			}
			return res;
		}

		static TableInfo CreateStructure(List<Field> fields)
		{
			var res = new TableInfo(null);
			foreach (var f in fields)
			{
				var col = new ColumnInfo(res) { Name = f.Name };
				switch (f.Type)
				{
					case 'N':
						if (f.Decimals > 0)
						{
							col.DataType = "decimal";
							col.Precision = Math.Min(f.Length, 38);
							col.Scale = Math.Min(f.Decimals, col.Precision);
						}
						else
						{
							col.DataType = f.Length < 10 ? "int" : "bigint";
						}
						break;
					case 'F': col.DataType = "float"; break;
					case 'D': col.DataType = "date"; break;
					case 'L': col.DataType = "bit"; break;
					default:
						col.DataType = "nvarchar";
						col.Length = f.Length;
						break;
				}
				res.Columns.Add(col);
			}
			return res;
		}

		/// <summary>The records that are not marked deleted; the file is open only while they are enumerated.</summary>
		IEnumerable<ICdlRecord> ReadRecords(string file)
		{
			using (var fr = new BinaryReader(File.OpenRead(file)))
			{
				var fields = ReadHeader(fr, Enc, out int count, out int headerLength, out int recordLength);
				var structure = CreateStructure(fields);
				fr.BaseStream.Position = headerLength;
				for (int i = 0; i < count; i++)
				{
					var rec = fr.ReadBytes(recordLength);
					if (rec.Length < recordLength || rec[0] == 0x1A) break;
					if (rec[0] == (byte)'*') continue;
					var values = new object[fields.Count];
					for (int j = 0; j < fields.Count; j++)
						values[j] = ParseValue(fields[j], rec);
					yield return new ArrayDataRecord(structure, values);
				}
			}
		}

		object ParseValue(Field f, byte[] rec)
		{
			int len = Math.Min(f.Length, rec.Length - f.Offset);
			string text = f.Type == 'C' ? Enc.GetString(rec, f.Offset, len).TrimEnd(' ', '\0') : Encoding.ASCII.GetString(rec, f.Offset, len).Trim(' ', '\0');
			if (text.Length == 0) return null;
			switch (f.Type)
			{
				case 'N':
					if (f.Decimals > 0) return Decimal.Parse(text, NumberStyles.Float, Inv);
					if (f.Length < 10) return Int32.Parse(text, NumberStyles.Float, Inv);
					return Int64.Parse(text, NumberStyles.Float, Inv);
				case 'F':
					return Double.Parse(text, NumberStyles.Float, Inv);
				case 'D':
					DateTime dt;
					return DateTime.TryParseExact(text, "yyyyMMdd", Inv, DateTimeStyles.None, out dt) ? (object)dt : null;
				case 'L':
					if ("TtYy".IndexOf(text[0]) >= 0) return true;
					if ("FfNn".IndexOf(text[0]) >= 0) return false;
					return null;
			}
			return text;
		}

		public void WriteRows(ICdlReader reader, IShellContext context, bool cleanTarget, bool allowBulkCopy)
		{
			var file = context.ResolveFile(context.Replace(Name), ResolveFileMode.Output);
			var fields = CreateFields(reader.Structure);
			int recordLength = 1 + fields.Sum(x => x.Length);
			int headerLength = 32 + 32 * fields.Count + 1;
			var formatter = new CdlValueFormatter(DataFormat);
			using (var fw = new BinaryWriter(File.Create(file)))
			{
				var today = DateTime.Today;
				fw.Write((byte)0x03);
				fw.Write((byte)(today.Year - 1900));
				fw.Write((byte)today.Month);
				fw.Write((byte)today.Day);
				fw.Write(0); // record count, set at the end
				fw.Write((short)headerLength);
				fw.Write((short)recordLength);
				fw.Write(new byte[20]);
				foreach (var f in fields)
				{
					var desc = new byte[32];
					Enc.GetBytes(f.Name).Take(10).ToArray().CopyTo(desc, 0);
					desc[11] = (byte)f.Type;
					desc[16] = (byte)(f.Length % 256);
					desc[17] = (byte)(f.Type == 'C' ? f.Length / 256 : f.Decimals);
					fw.Write(desc);
				}
				fw.Write((byte)0x0D);
				int count = 0;
				var rec = new byte[recordLength];
				while (reader.Read())
				{
					rec[0] = (byte)' ';
					for (int i = 0; i < fields.Count; i++)
					{
						var f = fields[i];
						var bytes = FormatValue(f, reader.IsDBNull(i) ? null : reader.GetValue(i), formatter);
						int n = Math.Min(bytes.Length, f.Length);
						// numbers are right aligned, other values left aligned; the rest is spaces
						int start = f.Type == 'N' || f.Type == 'F' ? f.Length - n : 0;
						for (int k = 0; k < f.Length; k++) rec[f.Offset + k] = (byte)' ';
						Array.Copy(bytes, 0, rec, f.Offset + start, n);
					}
					fw.Write(rec);
					count++;
				}
				fw.Write((byte)0x1A);
				fw.Seek(4, SeekOrigin.Begin);
				fw.Write(count);
			}
		}

		/// <summary>Field descriptors for the columns of a structure; names cut to 10 bytes and made unique.</summary>
		List<Field> CreateFields(TableInfo structure)
		{
			var res = new List<Field>();
			int offset = 1;
			foreach (var col in structure.Columns)
			{
				var f = new Field { Name = CutBytes(col.Name ?? "FIELD", 10) };
				for (int i = 1; res.Any(x => String.Equals(x.Name, f.Name, StringComparison.OrdinalIgnoreCase)); i++)
					f.Name = CutBytes(col.Name ?? "FIELD", 10 - i.ToString().Length) + i;
				string sqlType = (col.DataType ?? "").ToLowerInvariant();
				var type = col.CommonType;
				if (type is DbTypeInt)
				{
					f.Type = 'N';
					f.Length = sqlType == "tinyint" ? 4 : sqlType == "smallint" ? 6 : sqlType == "bigint" ? 20 : 11;
				}
				else if (type is DbTypeNumeric)
				{
					f.Type = 'N';
					int prec = col.Precision > 0 ? col.Precision : 19;
					f.Decimals = col.Precision > 0 ? Math.Min(col.Scale, 15) : 4;
					f.Length = Math.Min(prec + 2, 20);
					if (f.Decimals == 0) f.Length = Math.Max(f.Length, 10);
				}
				else if (type is DbTypeFloat)
				{
					f.Type = 'F';
					f.Length = 20;
					f.Decimals = 10;
				}
				else if (type is DbTypeLogical)
				{
					f.Type = 'L';
					f.Length = 1;
				}
				else if (type is DbTypeDatetime && sqlType == "date")
				{
					f.Type = 'D';
					f.Length = 8;
				}
				else
				{
					// texts; dates with time, GUIDs, binaries and others as their text form
					f.Type = 'C';
					if (type is DbTypeGuid) f.Length = 36;
					else if (type is DbTypeString && col.Length > 0) f.Length = Math.Min(col.Length, 254);
					else if (type is DbTypeDatetime) f.Length = Math.Max(FormatText(new CdlValueFormatter(DataFormat), new DateTime(2000, 12, 31, 23, 59, 59)).Length, 8);
					else f.Length = 254;
				}
				f.Offset = offset;
				offset += f.Length;
				res.Add(f);
			}
			return res;
		}

		static string FormatText(CdlValueFormatter formatter, object value)
		{
			formatter.ReadFrom(value);
			return formatter.GetText();
		}

		string CutBytes(string text, int maxBytes)
		{
			while (Enc.GetByteCount(text) > maxBytes) text = text.Substring(0, text.Length - 1);
			return text;
		}

		byte[] FormatValue(Field f, object value, CdlValueFormatter formatter)
		{
			if (value == null) return new byte[0];
			string text;
			switch (f.Type)
			{
				case 'N':
					var dec = Convert.ToDecimal(value, Inv);
					text = Math.Round(dec, f.Decimals).ToString("F" + f.Decimals, Inv);
					break;
				case 'F':
					double d = Convert.ToDouble(value, Inv);
					text = d.ToString("R", Inv);
					if (text.Length > f.Length) text = d.ToString("G15", Inv);
					break;
				case 'D':
					text = Convert.ToDateTime(value, Inv).ToString("yyyyMMdd", Inv);
					break;
				case 'L':
					text = Convert.ToBoolean(value, Inv) ? "T" : "F";
					break;
				default:
					text = value is string s ? s : FormatText(formatter, value);
					return Enc.GetBytes(CutBytes(text, f.Length));
			}
			return Encoding.ASCII.GetBytes(text);
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
