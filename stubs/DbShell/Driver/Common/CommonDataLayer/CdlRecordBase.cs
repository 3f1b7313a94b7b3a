// Stand-in for DbShell's CdlRecordBase: the shared IDataRecord/ICdlRecord work of every CDL record and reader (derive and supply Structure and GetValue).
using System;
using System.Globalization;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public abstract class CdlRecordBase : ICdlRecord
	{
		readonly CdlValueHolder _holder = new CdlValueHolder();

		public abstract TableInfo Structure { get; }

		/// <summary>Value of column i; null for SQL NULL.</summary>
		public abstract object GetValue(int i);

		public virtual int FieldCount
		{
			get { return Structure?.ColumnCount ?? 0; }
		}

		public object this[int i]
		{
			get { return GetValue(i); }
		}

		public object this[string name]
		{
			get { return GetValue(GetOrdinal(name)); }
		}

		public virtual string GetName(int i)
		{
			return Structure.Columns[i].Name;
		}

		/// <summary>Index of the column (exact name first, then ignoring case); -1 when there is none.</summary>
		public int GetOrdinal(string name)
		{
			var cols = Structure?.Columns;
			if (cols == null) return -1;
			int res = cols.FindIndex(x => x.Name == name);
			return res >= 0 ? res : cols.FindIndex(x => String.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public int GetValues(object[] values)
		{
			int n = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < n; i++) values[i] = GetValue(i);
			return n;
		}

		public bool IsDBNull(int i)
		{
			var v = GetValue(i);
			return v == null || v is DBNull;
		}

		/// <summary>Storage that column i holds by its type.</summary>
		public TypeStorage GetDefaultStorage(int i)
		{
			return TypeStorageExtension.FromColumn(Structure?.Columns[i]);
		}

		public void ReadValue(int index)
		{
			_holder.ReadFrom(GetValue(index));
		}

		// ICdlValueReader: the value read by ReadValue
		public TypeStorage GetFieldType() { return _holder.GetFieldType(); }
		public object BoxTypedValue() { return _holder.BoxTypedValue(); }
		public bool GetBoolean() { return _holder.GetBoolean(); }
		public byte[] GetByteArray() { return _holder.GetByteArray(); }
		public decimal GetDecimal() { return _holder.GetDecimal(); }
		public double GetDouble() { return _holder.GetDouble(); }
		public float GetFloat() { return _holder.GetFloat(); }
		public string GetString() { return _holder.GetString(); }

		// IDataRecord typed getters
		public Type GetFieldType(int i) { return TypeStorageExtension.ToType(GetDefaultStorage(i)); }
		public string GetDataTypeName(int i) { return Structure.Columns[i].DataType; }
		public bool GetBoolean(int i)
		{
			var h = new CdlValueHolder();
			h.ReadFrom(GetValue(i));
			return h.GetBoolean();
		}

		public byte GetByte(int i) { return Convert.ToByte(GetValue(i), CultureInfo.InvariantCulture); }
		public char GetChar(int i) { return Convert.ToChar(GetValue(i), CultureInfo.InvariantCulture); }
		public short GetInt16(int i) { return Convert.ToInt16(GetValue(i), CultureInfo.InvariantCulture); }
		public int GetInt32(int i) { return Convert.ToInt32(GetValue(i), CultureInfo.InvariantCulture); }
		public long GetInt64(int i) { return Convert.ToInt64(GetValue(i), CultureInfo.InvariantCulture); }
		public float GetFloat(int i) { return Convert.ToSingle(GetValue(i), CultureInfo.InvariantCulture); }
		public double GetDouble(int i) { return Convert.ToDouble(GetValue(i), CultureInfo.InvariantCulture); }
		public decimal GetDecimal(int i) { return Convert.ToDecimal(GetValue(i), CultureInfo.InvariantCulture); }
		public DateTime GetDateTime(int i) { return Convert.ToDateTime(GetValue(i), CultureInfo.InvariantCulture); }
		public string GetString(int i) { return Convert.ToString(GetValue(i), CultureInfo.InvariantCulture); }

		public Guid GetGuid(int i)
		{
			var v = GetValue(i);
			return v is Guid g ? g : v is byte[] b ? new Guid(b) : Guid.Parse(v.ToString());
		}

		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
		{
			var data = (byte[])GetValue(i);
			if (buffer == null) return data.Length;
			int n = (int)Math.Max(0, Math.Min(length, data.Length - fieldOffset));
			Array.Copy(data, fieldOffset, buffer, bufferoffset, n);
			return n;
		}

		public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
		{
			var data = GetString(i);
			if (buffer == null) return data.Length;
			int n = (int)Math.Max(0, Math.Min(length, data.Length - fieldoffset));
			data.CopyTo((int)fieldoffset, buffer, bufferoffset, n);
			return n;
		}

		public System.Data.IDataReader GetData(int i)
		{
			throw new NotSupportedException("Nested readers are not supported");
		}
	}

	/// <summary>Null-tolerant value access on any CDL record.</summary>
	public static class CdlRecordExtension
	{
		/// <summary>Value of column i, or null when i is out of range.</summary>
		public static object SafeGetValue(this ICdlRecord record, int i)
		{
			if (record == null || i < 0 || i >= record.FieldCount) return null;
			var v = record.GetValue(i);
			return v is DBNull ? null : v;
		}

		public static string SafeString(this ICdlRecord record, int i)
		{
			var v = SafeGetValue(record, i);
			return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		/// <summary>Text of the named column; null when the column is missing or NULL.</summary>
		public static string SafeString(this ICdlRecord record, string name)
		{
			return SafeString(record, record.GetOrdinal(name));
		}

		/// <summary>Number in column i; 0 when it is missing, NULL or not a number.</summary>
		public static double SafeDouble(this ICdlRecord record, int i)
		{
			var v = SafeGetValue(record, i);
			if (v == null) return 0;
			if (v is string s)
			{
				double d;
				return Double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
			}
			try
			{
				return Convert.ToDouble(v, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>Values of the given columns, in the given order.</summary>
		public static object[] GetValuesByCols(this ICdlRecord record, int[] cols)
		{
			var res = new object[cols.Length];
			for (int i = 0; i < cols.Length; i++) res[i] = SafeGetValue(record, cols[i]);
			return res;
		}
	}
}
