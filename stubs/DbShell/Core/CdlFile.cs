// Stand-in for DbShell's CdlFile: the local storage file (.cdl) - a binary file with the row structure (as XML) followed by typed rows.
using System;
using System.IO;
using System.Text;
using System.Xml;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	public class CdlFile : ITabularDataSource, ITabularDataTarget
	{
		const string Signature = "CDL1";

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
			using (var br = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
			{
				return ReadHeader(br);
			}
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			var br = new BinaryReader(File.OpenRead(GetPath(context, ResolveFileMode.Input)), Encoding.UTF8);
			try
			{
				return new Reader(br, ReadHeader(br));
			}
			catch
			{
				br.Dispose();
				throw;
			}
		}

		public void WriteRows(ICdlReader reader, IShellContext context, bool cleanTarget, bool allowBulkCopy)
		{
			string path = GetPath(context, ResolveFileMode.Output);
			var structure = reader.Structure ?? new TableInfo(null);
			var doc = new XmlDocument();
			var root = (XmlElement)doc.AppendChild(doc.CreateElement("Structure"));
			structure.SaveToXml(root);
			using (var bw = new BinaryWriter(File.Create(path), Encoding.UTF8))
			{
				bw.Write(Signature);
				bw.Write(root.OuterXml);
				while (reader.Read())
				{
					bw.Write(true);
					for (int i = 0; i < structure.ColumnCount; i++)
						WriteValue(bw, reader.IsDBNull(i) ? null : reader.GetValue(i));
				}
				bw.Write(false);
			}
		}

		static TableInfo ReadHeader(BinaryReader br)
		{
			if (br.ReadString() != Signature)
				throw new Exception("DBSH-00000 Not a CDL file");
			var doc = new XmlDocument();
			doc.LoadXml(br.ReadString());
			var res = new TableInfo(null);
			res.LoadFromXml(doc.DocumentElement);
			return res;
		}

		enum Tag : byte
		{
			Null, String, Boolean, Byte, Int16, Int32, Int64, Float, Double, Decimal, DateTime, DateTimeOffset, TimeSpan, Guid, Binary,
		}

		static void WriteValue(BinaryWriter bw, object value)
		{
			switch (value)
			{
				case null: bw.Write((byte)Tag.Null); break;
				case string s: bw.Write((byte)Tag.String); bw.Write(s); break;
				case bool b: bw.Write((byte)Tag.Boolean); bw.Write(b); break;
				case byte b: bw.Write((byte)Tag.Byte); bw.Write(b); break;
				case short n: bw.Write((byte)Tag.Int16); bw.Write(n); break;
				case int n: bw.Write((byte)Tag.Int32); bw.Write(n); break;
				case long n: bw.Write((byte)Tag.Int64); bw.Write(n); break;
				case float f: bw.Write((byte)Tag.Float); bw.Write(f); break;
				case double d: bw.Write((byte)Tag.Double); bw.Write(d); break;
				case decimal d: bw.Write((byte)Tag.Decimal); bw.Write(d); break;
				case DateTime dt: bw.Write((byte)Tag.DateTime); bw.Write(dt.ToBinary()); break;
				case DateTimeOffset dto: bw.Write((byte)Tag.DateTimeOffset); bw.Write(dto.Ticks); bw.Write((short)dto.Offset.TotalMinutes); break;
				case TimeSpan ts: bw.Write((byte)Tag.TimeSpan); bw.Write(ts.Ticks); break;
				case Guid g: bw.Write((byte)Tag.Guid); bw.Write(g.ToByteArray()); break;
				case byte[] bytes: bw.Write((byte)Tag.Binary); bw.Write(bytes.Length); bw.Write(bytes); break;
				// other numbers and provider types go as text
				case IConvertible conv: WriteValue(bw, conv.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
				default: WriteValue(bw, value.ToString()); break;
			}
		}

		static object ReadCell(BinaryReader br)
		{
			switch ((Tag)br.ReadByte())
			{
				case Tag.Null: return null;
				case Tag.String: return br.ReadString();
				case Tag.Boolean: return br.ReadBoolean();
				case Tag.Byte: return br.ReadByte();
				case Tag.Int16: return br.ReadInt16();
				case Tag.Int32: return br.ReadInt32();
				case Tag.Int64: return br.ReadInt64();
				case Tag.Float: return br.ReadSingle();
				case Tag.Double: return br.ReadDouble();
				case Tag.Decimal: return br.ReadDecimal();
				case Tag.DateTime: return DateTime.FromBinary(br.ReadInt64());
				case Tag.DateTimeOffset:
					long ticks = br.ReadInt64();
					return new DateTimeOffset(ticks, TimeSpan.FromMinutes(br.ReadInt16()));
				case Tag.TimeSpan: return new TimeSpan(br.ReadInt64());
				case Tag.Guid: return new Guid(br.ReadBytes(16));
				case Tag.Binary: return br.ReadBytes(br.ReadInt32());
				default: throw new Exception("DBSH-00000 Corrupted CDL file");
			}
		}

		public override string ToString()
		{
			return Name;
		}

		class Reader : CdlReaderBase
		{
			readonly BinaryReader _br;
			readonly TableInfo _structure;
			readonly object[] _values;
			bool _finished;

			public Reader(BinaryReader br, TableInfo structure)
			{
				_br = br;
				_structure = structure;
				_values = new object[structure.ColumnCount];
			}

			public override TableInfo Structure
			{
				get { return _structure; }
			}

			public override bool Read()
			{
				if (_finished || !_br.ReadBoolean())
				{
					_finished = true;
					return false;
				}
				for (int i = 0; i < _values.Length; i++)
					_values[i] = ReadCell(_br);
				return true;
			}

			public override object GetValue(int i)
			{
				return _values[i];
			}

			public override void Dispose()
			{
				_br.Dispose();
				base.Dispose();
			}
		}
	}
}
