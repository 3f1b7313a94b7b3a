// Stand-in for DbShell's XAML-like script model: which property holds an element's content, and how values convert to and from text.
using DbShell.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using DbShell.Driver.Common.Utility;

namespace DbShell.Core.Utility
{
	/// <summary>Names the property that receives an element's child elements or text in a script
	/// (without it: the type's only collection property). A ContentPropertyAttribute of any namespace counts too.</summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class XamlContentAttribute : Attribute
	{
		public XamlContentAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	internal static class XamlTypeInfo
	{
		public static PropertyInfo FindProperty(Type type, string name)
		{
			var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0).ToList();
			return props.Where(p => p.Name == name).OrderByDescending(p => Depth(p.DeclaringType)).FirstOrDefault()
				?? props.Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => Depth(p.DeclaringType)).FirstOrDefault();
		}

		static int Depth(Type type)
		{
			int res = 0;
			for (; type != null; type = type.BaseType)
			{
				res++;
			}
			return res;
		}

		public static PropertyInfo GetContentProperty(Type type)
		{
			foreach (var attr in type.GetCustomAttributes(true))
			{
				if (attr is XamlContentAttribute xc)
				{
					return FindProperty(type, xc.Name);
				}
				if (attr.GetType().Name == "ContentPropertyAttribute")
				{
					var name = attr.GetType().GetProperty("Name")?.GetValue(attr) as string;
					if (name != null)
					{
						return FindProperty(type, name);
					}
				}
			}
			var lists = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0 && IsCollectionType(p.PropertyType)).ToList();
			return lists.Count == 1 ? lists[0] : null;
		}

		public static bool IsCollectionType(Type type)
		{
			return type != typeof(string) && !IsSimpleType(type) && typeof(IEnumerable).IsAssignableFrom(type) && !typeof(IDictionary).IsAssignableFrom(type);
		}

		public static bool IsSimpleType(Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			if (type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset)
				|| type == typeof(TimeSpan) || type == typeof(Guid) || typeof(Encoding).IsAssignableFrom(type))
			{
				return true;
			}
			if (type == typeof(object) || type.IsInterface || typeof(IEnumerable).IsAssignableFrom(type))
			{
				return false;
			}
			var conv = TypeDescriptor.GetConverter(type);
			return conv.GetType() != typeof(TypeConverter) && !(conv is ExpandableObjectConverter) && !(conv is ReferenceConverter)
				&& conv.CanConvertFrom(typeof(string)) && conv.CanConvertTo(typeof(string));
		}

		static TypeConverter GetConverter(PropertyInfo prop, Type type)
		{
			var attr = prop?.GetCustomAttribute<TypeConverterAttribute>();
			if (attr != null)
			{
				var convType = Type.GetType(attr.ConverterTypeName);
				if (convType != null)
				{
					return (TypeConverter)Activator.CreateInstance(convType);
				}
			}
			return TypeDescriptor.GetConverter(type);
		}

		public static string ToText(PropertyInfo prop, object value)
		{
			switch (value)
			{
				case null:
					return null;
				case string s:
					return s;
				case Encoding enc:
					return enc.WebName;
				case DateTime dt:
					return dt.ToString("o", CultureInfo.InvariantCulture);
				case Enum e:
					return e.ToString();
			}
			return GetConverter(prop, value.GetType()).ConvertToInvariantString(value);
		}

		public static object FromText(PropertyInfo prop, Type type, string text)
		{
			if (type == typeof(string) || type == typeof(object))
			{
				return text;
			}
			var under = Nullable.GetUnderlyingType(type);
			if (under != null)
			{
				if (string.IsNullOrEmpty(text))
				{
					return null;
				}
				type = under;
			}
			if (typeof(Encoding).IsAssignableFrom(type))
			{
				return EncodingTypeConverter.EncodingFromWebName(text);
			}
			if ((type == typeof(ITabularDataSource) || type == typeof(ITabularDataTarget)) && text != null && text.StartsWith("${") && text.EndsWith("}"))
			{
				return new TabularDataExpression { Expression = text.Substring(2, text.Length - 3) };
			}
			if (type.IsEnum)
			{
				return Enum.Parse(type, text, true);
			}
			if (type == typeof(DateTime))
			{
				return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			}
			return GetConverter(prop, type).ConvertFromInvariantString(text);
		}

		/// <summary>A simple value given as an element (String, Int32 ...) converted to the target type.</summary>
		public static object ChangeType(object value, Type type)
		{
			if (value == null || type.IsInstanceOfType(value))
			{
				return value;
			}
			if (value is string s && IsSimpleType(type))
			{
				return FromText(null, type, s);
			}
			var under = Nullable.GetUnderlyingType(type) ?? type;
			if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(under) && !under.IsEnum)
			{
				return Convert.ChangeType(value, under, CultureInfo.InvariantCulture);
			}
			return value;
		}

		public static void AddItem(object collection, object item)
		{
			if (collection is IList list && !list.IsFixedSize)
			{
				list.Add(item);
				return;
			}
			var add = collection.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
			if (add == null)
			{
				throw new InvalidOperationException("Cannot add items to " + collection.GetType().Name);
			}
			add.Invoke(collection, new[] { ChangeType(item, add.GetParameters()[0].ParameterType) });
		}

		/// <summary>New empty collection for a property of the given type (List&lt;T&gt; for interfaces, a list for arrays).</summary>
		public static object CreateCollection(Type type)
		{
			if (type.IsArray)
			{
				return Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetElementType()));
			}
			if (type.IsInterface || type.IsAbstract)
			{
				var item = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
				return Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
			}
			return Activator.CreateInstance(type);
		}
	}
}
