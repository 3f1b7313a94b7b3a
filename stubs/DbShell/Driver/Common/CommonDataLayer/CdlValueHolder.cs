// Stand-in for DbShell's CdlValueHolder: holds one typed value (its TypeStorage says which) and hands it on.
using System;
using System.Globalization;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public class CdlValueHolder : ICdlValueReader, ICdlValueWriter
	{
		object _value;
		TypeStorage _type = TypeStorage.Null;

		public void ReadFrom(object value)
		{
			if (value is ICdlValueReader reader)
			{
				ReadFrom(reader);
				return;
			}
			_value = value is DBNull ? null : value;
			_type = TypeStorageExtension.FromValue(_value);
		}

		public void ReadFrom(ICdlValueReader reader)
		{
			_value = reader.BoxTypedValue();
			_type = reader.GetFieldType();
		}

		public TypeStorage GetFieldType()
		{
			return _type;
		}

		public object BoxTypedValue()
		{
			return _value;
		}

		public bool GetBoolean()
		{
			if (_value is string s)
				return s == "1" || String.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
			return Convert.ToBoolean(_value, CultureInfo.InvariantCulture);
		}

		public byte[] GetByteArray()
		{
			return _value as byte[];
		}

		public decimal GetDecimal()
		{
			return Convert.ToDecimal(_value, CultureInfo.InvariantCulture);
		}

		public double GetDouble()
		{
			return Convert.ToDouble(_value, CultureInfo.InvariantCulture);
		}

		public float GetFloat()
		{
			return Convert.ToSingle(_value, CultureInfo.InvariantCulture);
		}

		public string GetString()
		{
			return _value == null ? null : Convert.ToString(_value, CultureInfo.InvariantCulture);
		}
	}
}
