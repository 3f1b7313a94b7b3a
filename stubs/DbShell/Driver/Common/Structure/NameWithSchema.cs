// Stand-in for DbShell's NameWithSchema: an immutable schema-qualified object name, usable as a dictionary key; XML stores it as text ([schema].[name]).
using System;
using System.ComponentModel;
using System.Globalization;

namespace DbShell.Driver.Common.Structure
{
	[TypeConverter(typeof(NameWithSchemaConverter))]
	public class NameWithSchema : IComparable<NameWithSchema>, IComparable, IEquatable<NameWithSchema>
	{
		public NameWithSchema(string name)
		{
			Name = name;
		}

		public NameWithSchema(string schema, string name)
		{
			Schema = schema;
			Name = name;
		}

		public string Schema { get; private set; }
		public string Name { get; private set; }

		/// <summary>Accepts "name", "schema.name", "[schema].[name]" or "db.schema.name" (last two parts count).</summary>
		public static NameWithSchema Parse(string text)
		{
			var id = StructuredIdentifier.Parse(text);
			return id?.ToNameWithSchema();
		}

		public override string ToString()
		{
			return String.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name;
		}

		public StructuredIdentifier ToStructuredIdentifier()
		{
			return String.IsNullOrEmpty(Schema) ? new StructuredIdentifier(Name) : new StructuredIdentifier(Schema, Name);
		}

		/// <summary>Quoted form, e.g. [dbo].[Orders]; Parse reads it back.</summary>
		public string ToStructuredString()
		{
			return ToStructuredIdentifier().ToString();
		}

		public bool Equals(NameWithSchema other)
		{
			return !ReferenceEquals(other, null) && Schema == other.Schema && Name == other.Name;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as NameWithSchema);
		}

		public override int GetHashCode()
		{
			return (Schema ?? "").GetHashCode() * 31 + (Name ?? "").GetHashCode();
		}

		public static bool operator ==(NameWithSchema a, NameWithSchema b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(NameWithSchema a, NameWithSchema b)
		{
			return !(a == b);
		}

		public int CompareTo(NameWithSchema other)
		{
			if (ReferenceEquals(other, null)) return 1;
			int res = String.Compare(Schema, other.Schema, StringComparison.OrdinalIgnoreCase);
			if (res != 0) return res;
			return String.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
		}

		public int CompareTo(object obj)
		{
			return CompareTo(obj as NameWithSchema);
		}
	}

	/// <summary>Text form for XML persistence: ToStructuredString and Parse.</summary>
	public class NameWithSchemaConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			return value is string s ? NameWithSchema.Parse(s) : base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is NameWithSchema name) return name.ToStructuredString();
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
