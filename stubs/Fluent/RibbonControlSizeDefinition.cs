// Stand-in for Fluent.Ribbon's RibbonControlSizeDefinition: the sizes of a ribbon control, e.g. "Large, Middle, Small".
using System;
using System.ComponentModel;
using System.Globalization;

namespace Fluent
{
	public enum RibbonControlSize
	{
		Small,
		Middle,
		Large
	}

	[TypeConverter(typeof(RibbonControlSizeDefinitionConverter))]
	public class RibbonControlSizeDefinition
	{
		/// <summary>
		/// Reads one to three size names separated by commas or spaces: the size with plenty of
		/// room, then with less, then with least. The ribbon here always has room, so only the first counts.
		/// </summary>
		public RibbonControlSizeDefinition(string definition)
		{
			string[] parts = (definition ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0 || parts.Length > 3)
				throw new FormatException("A size definition has one to three sizes: " + definition);
			Large = (RibbonControlSize)Enum.Parse(typeof(RibbonControlSize), parts[0], true);
		}

		public RibbonControlSize Large { get; private set; }

		public static implicit operator RibbonControlSizeDefinition(string definition)
		{
			return new RibbonControlSizeDefinition(definition);
		}
	}

	public class RibbonControlSizeDefinitionConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string)
				return new RibbonControlSizeDefinition((string)value);
			return base.ConvertFrom(context, culture, value);
		}
	}
}
