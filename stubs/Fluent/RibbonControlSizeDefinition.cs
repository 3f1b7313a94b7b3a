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
		/// Reads up to three size names separated by commas or spaces: the size with plenty of
		/// room, then with less, then with least; missing ones repeat the previous.
		/// </summary>
		public RibbonControlSizeDefinition(string definition)
		{
			string[] parts = (definition ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0 || parts.Length > 3)
				throw new FormatException("A size definition has one to three sizes: " + definition);
			RibbonControlSize[] sizes = new RibbonControlSize[3];
			for (int i = 0; i < 3; i++)
				sizes[i] = i < parts.Length ? (RibbonControlSize)Enum.Parse(typeof(RibbonControlSize), parts[i], true) : sizes[i - 1];
			Large = sizes[0];
			Middle = sizes[1];
			Small = sizes[2];
		}

		public RibbonControlSize Large { get; private set; }

		public RibbonControlSize Middle { get; private set; }

		public RibbonControlSize Small { get; private set; }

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
