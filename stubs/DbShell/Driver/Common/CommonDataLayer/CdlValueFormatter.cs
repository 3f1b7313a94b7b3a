// Stand-in for DbShell's CdlValueFormatter: a value writer that turns the value it receives into text per DataFormatSettings.
using System;
using System.Globalization;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public class CdlValueFormatter : ICdlValueWriter
	{
		readonly DataFormatSettings _settings;
		string _text;

		public CdlValueFormatter(DataFormatSettings settings)
		{
			_settings = settings ?? new DataFormatSettings();
			_text = _settings.NullValue ?? "";
		}

		public void ReadFrom(ICdlValueReader reader)
		{
			ReadFrom(reader.BoxTypedValue());
		}

		public void ReadFrom(object value)
		{
			if (value is ICdlValueReader reader)
				value = reader.BoxTypedValue();
			_text = Format(value);
		}

		/// <summary>Text of the last value received (never null).</summary>
		public string GetText()
		{
			return _text;
		}

		string Format(object value)
		{
			var inv = CultureInfo.InvariantCulture;
			switch (value)
			{
				case null:
				case DBNull _:
					return _settings.NullValue ?? "";
				case string s: return s;
				case bool b: return b ? _settings.BooleanTrue : _settings.BooleanFalse;
				case DateTime dt: return dt.ToString(_settings.DateTimeFormat, inv);
				case DateTimeOffset dto: return dto.ToString(_settings.DateTimeFormat, inv) + dto.ToString(" zzz", inv);
				case byte[] bytes: return "0x" + Convert.ToHexString(bytes);
				case double d: return d.ToString("R", inv);
				case float f: return f.ToString("R", inv);
				case TimeSpan ts: return ts.ToString("c", inv);
			}
			return Convert.ToString(value, inv);
		}
	}
}
