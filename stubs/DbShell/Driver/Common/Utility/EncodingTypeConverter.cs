// Stand-in for DbShell's EncodingTypeConverter: converts between encodings and their web names.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DbShell.Driver.Common.Utility
{
	public class EncodingTypeConverter : TypeConverter
	{
		static EncodingTypeConverter()
		{
			// code pages such as windows-1250 or ibm852 (DBF, CSV files)
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			WebNames = Encoding.GetEncodings().Select(x => x.Name).Union(new[] { "utf-8", "utf-16", "windows-1250", "windows-1252", "iso-8859-2", "ibm852" })
				.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
		}

		/// <summary>Web names of the encodings available, sorted.</summary>
		public static List<string> WebNames { get; private set; }

		/// <summary>Encoding with the given web name; UTF-8 for an empty name.</summary>
		public static Encoding EncodingFromWebName(string name)
		{
			if (String.IsNullOrWhiteSpace(name))
				return Encoding.UTF8;
			return Encoding.GetEncoding(name.Trim());
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string s)
				return EncodingFromWebName(s);
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is Encoding enc)
				return enc.WebName;
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
