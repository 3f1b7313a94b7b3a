// Stand-in for DbShell's InMemoryTable: all rows of a source held in memory, saved to and loaded from XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public class InMemoryTable
	{
		public InMemoryTable(TableInfo structure)
		{
			Structure = structure;
		}

		/// <summary>Reads every row of the reader (values by column index).</summary>
		public InMemoryTable(TableInfo structure, ICdlReader reader)
			: this(structure ?? reader.Structure)
		{
			while (reader.Read())
			{
				var values = new object[Structure.ColumnCount];
				reader.GetValues(values);
				Rows.Add(new ArrayDataRecord(Structure, values));
			}
		}

		/// <summary>Rows saved by SaveToXml (a null element gives no rows).</summary>
		public InMemoryTable(TableInfo structure, XmlElement xml)
			: this(structure)
		{
			if (xml == null)
				return;
			foreach (var row in xml.ChildNodes.OfType<XmlElement>().Where(x => x.Name == "Row"))
			{
				var values = new object[Structure.ColumnCount];
				int i = 0;
				foreach (var v in row.ChildNodes.OfType<XmlElement>().Where(x => x.Name == "V"))
				{
					if (i < values.Length) values[i] = ParseValue(v);
					i++;
				}
				Rows.Add(new ArrayDataRecord(Structure, values));
			}
		}

		public TableInfo Structure { get; private set; }
		public List<ArrayDataRecord> Rows { get; } = new List<ArrayDataRecord>();

		/// <summary>&lt;Row&gt; per row, &lt;V t="storage"&gt;text&lt;/V&gt; per value (no t for NULL).</summary>
		public void SaveToXml(XmlElement xml)
		{
			foreach (var row in Rows)
			{
				var rowXml = (XmlElement)xml.AppendChild(xml.OwnerDocument.CreateElement("Row"));
				for (int i = 0; i < row.FieldCount; i++)
				{
					var v = (XmlElement)rowXml.AppendChild(xml.OwnerDocument.CreateElement("V"));
					var value = row.GetValue(i);
					if (value == null)
						continue;
					var storage = TypeStorageExtension.FromValue(value);
					v.SetAttribute("t", value is DateTimeOffset ? "DateTimeOffset" : value is TimeSpan ? "TimeSpan" : storage.ToString());
					v.InnerText = FormatValue(value, storage);
				}
			}
		}

		static string FormatValue(object value, TypeStorage storage)
		{
			switch (value)
			{
				case byte[] b: return Convert.ToBase64String(b);
				case DateTime dt: return dt.ToString("o", CultureInfo.InvariantCulture);
				case DateTimeOffset dto: return dto.ToString("o", CultureInfo.InvariantCulture);
				case double d: return d.ToString("R", CultureInfo.InvariantCulture);
				case float f: return f.ToString("R", CultureInfo.InvariantCulture);
				case DateTimeEx dx: return String.Join(",", dx.Year, dx.Month, dx.Day, dx.Hour, dx.Minute, dx.Second, dx.Millisecond);
			}
			return storage == TypeStorage.Unknown ? value.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		static object ParseValue(XmlElement v)
		{
			if (!v.HasAttribute("t"))
				return null;
			string s = v.InnerText;
			var inv = CultureInfo.InvariantCulture;
			if (v.GetAttribute("t") == "DateTimeOffset")
				return DateTimeOffset.Parse(s, inv, DateTimeStyles.RoundtripKind);
			if (v.GetAttribute("t") == "TimeSpan")
				return TimeSpan.Parse(s, inv);
			TypeStorage storage;
			Enum.TryParse(v.GetAttribute("t"), out storage);
			switch (storage)
			{
				case TypeStorage.Boolean: return Boolean.Parse(s);
				case TypeStorage.Byte: return Byte.Parse(s, inv);
				case TypeStorage.Int16: return Int16.Parse(s, inv);
				case TypeStorage.Int32: return Int32.Parse(s, inv);
				case TypeStorage.Int64: return Int64.Parse(s, inv);
				case TypeStorage.SByte: return SByte.Parse(s, inv);
				case TypeStorage.UInt16: return UInt16.Parse(s, inv);
				case TypeStorage.UInt32: return UInt32.Parse(s, inv);
				case TypeStorage.UInt64: return UInt64.Parse(s, inv);
				case TypeStorage.Float: return Single.Parse(s, inv);
				case TypeStorage.Double: return Double.Parse(s, inv);
				case TypeStorage.Decimal: return Decimal.Parse(s, inv);
				case TypeStorage.Datetime: return DateTime.Parse(s, inv, DateTimeStyles.RoundtripKind);
				case TypeStorage.DateTimeEx:
					var p = s.Split(',').Select(x => Int32.Parse(x, inv)).ToArray();
					return new DateTimeEx(p[0], p[1], p[2], p[3], p[4], p[5], p[6]);
				case TypeStorage.Guid: return Guid.Parse(s);
				case TypeStorage.ByteArray:
				case TypeStorage.Blob: return Convert.FromBase64String(s);
			}
			return s;
		}
	}
}
