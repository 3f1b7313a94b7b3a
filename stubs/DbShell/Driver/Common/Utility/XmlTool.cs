// Stand-in for DbShell's XmlTool: reflection-based XML persistence driven by the Xml* attributes, plus XML helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DbShell.Driver.Common.Utility
{
	public static class XmlTool
	{
		const string TypeAttr = "XmlType";

		class Member
		{
			public string Name;
			public Type Type;
			public Attribute Attr;
			public Func<object, object> Get;
			public Action<object, object> Set;
		}

		static readonly Dictionary<Type, List<Member>> _members = new Dictionary<Type, List<Member>>();
		static readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes("DbShell.XmlTool.Encrypt"));

		public static XmlDocument CreateDocument(string rootName, bool xmlDeclaration = true)
		{
			var doc = new XmlDocument();
			if (xmlDeclaration)
				doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
			doc.AppendChild(doc.CreateElement(rootName));
			return doc;
		}

		public static XmlElement AddChild(this XmlElement xml, string name)
		{
			var res = xml.OwnerDocument.CreateElement(name);
			xml.AppendChild(res);
			return res;
		}

		/// <summary>First direct child element with the given name, or null.</summary>
		public static XmlElement FindElement(this XmlElement xml, string name)
		{
			foreach (XmlNode node in xml.ChildNodes)
			{
				if (node is XmlElement el && el.Name == name)
					return el;
			}
			return null;
		}

		public static string GetDocumentXml(XmlDocument doc, bool indent = false)
		{
			var sb = new StringBuilder();
			var settings = new XmlWriterSettings { Indent = indent, OmitXmlDeclaration = true };
			using (var xw = XmlWriter.Create(sb, settings))
			{
				doc.Save(xw);
			}
			return sb.ToString();
		}

		public static string GetPackedDocumentXml(XmlDocument doc)
		{
			return GetDocumentXml(doc, false);
		}

		/// <summary>Decodes a string written by Encrypt = true; text that is not encoded is returned as it is.</summary>
		public static string SafeDecodeString(string value)
		{
			if (String.IsNullOrEmpty(value))
				return value;
			try
			{
				var data = Convert.FromBase64String(value);
				using (var aes = Aes.Create())
				{
					aes.Key = _key;
					return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
				}
			}
			catch (Exception)
			{
				return value;
			}
		}

		static string EncodeString(string value)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = _key;
				aes.GenerateIV();
				var enc = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), aes.IV);
				return Convert.ToBase64String(aes.IV.Concat(enc).ToArray());
			}
		}

		public static T CloneUsingXml<T>(T obj)
		{
			if (obj == null)
				return obj;
			var doc = CreateDocument("Clone");
			SaveProperties(obj, doc.DocumentElement);
			var res = CreateInstance(obj.GetType(), null);
			LoadProperties(res, doc.DocumentElement);
			return (T)res;
		}

		/// <summary>Downloads XML from the URL (or a local file), loads it into obj and returns the XML text.</summary>
		public static string DownloadProperties(object obj, string url)
		{
			string xml;
			var uri = new Uri(url, UriKind.RelativeOrAbsolute);
			if (!uri.IsAbsoluteUri || uri.IsFile)
			{
				xml = File.ReadAllText(uri.IsAbsoluteUri ? uri.LocalPath : url);
			}
			else
			{
				using (var client = new HttpClient())
				{
					xml = client.GetStringAsync(uri).GetAwaiter().GetResult();
				}
			}
			var doc = new XmlDocument { XmlResolver = null };
			doc.LoadXml(xml);
			LoadProperties(obj, doc.DocumentElement);
			return xml;
		}

		public static void SaveProperties(this object obj, string file)
		{
			var doc = CreateDocument(XmlConvert.EncodeLocalName(obj.GetType().Name));
			SaveProperties(obj, doc.DocumentElement);
			var dir = Path.GetDirectoryName(Path.GetFullPath(file));
			Directory.CreateDirectory(dir);
			using (var xw = XmlWriter.Create(file, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
			{
				doc.Save(xw);
			}
		}

		public static void LoadProperties(this object obj, string file)
		{
			var doc = new XmlDocument { XmlResolver = null };
			doc.Load(file);
			LoadProperties(obj, doc.DocumentElement);
		}

		/// <summary>Writes obj into xml; an IExplicitXmlPersistent object writes itself.</summary>
		public static void SaveProperties(this object obj, XmlElement xml)
		{
			if (obj is IExplicitXmlPersistent exp)
				exp.SaveToXml(xml);
			else
				SavePropertiesCore(obj, xml);
		}

		/// <summary>Reads obj from xml; an IExplicitXmlPersistent object reads itself.</summary>
		public static void LoadProperties(this object obj, XmlElement xml)
		{
			if (obj is IExplicitXmlPersistent exp)
				exp.LoadFromXml(xml);
			else
				LoadPropertiesCore(obj, xml);
		}

		/// <summary>Writes the members marked with the Xml* attributes (no IExplicitXmlPersistent hook).</summary>
		public static void SavePropertiesCore(object obj, XmlElement xml)
		{
			foreach (var m in GetMembers(obj.GetType()))
			{
				var value = m.Get(obj);
				if (value == null)
					continue;
				switch (m.Attr)
				{
					case XmlAttribAttribute a:
						xml.SetAttribute(a.Name ?? m.Name, ValueToString(value));
						break;
					case XmlElemAttribute e:
						var el = xml.AddChild(e.Name ?? m.Name);
						if (e.Encrypt && value is string s)
							el.InnerText = EncodeString(s);
						else
							SaveValue(value, m.Type, el);
						break;
					case XmlSubElemAttribute se:
						SaveObject(value, m.Type, xml.AddChild(se.Name ?? m.Name));
						break;
					case XmlThisAttribute:
						SaveProperties(value, xml);
						break;
					case XmlCollectionAttribute c:
						var coll = xml.AddChild(m.Name);
						foreach (var item in (IEnumerable)value)
						{
							if (item != null)
								SaveValue(item, c.ItemType, coll.AddChild(c.ItemName ?? "Item"));
						}
						break;
				}
			}
		}

		/// <summary>Reads the members marked with the Xml* attributes (no IExplicitXmlPersistent hook); absent ones keep their values.</summary>
		public static void LoadPropertiesCore(object obj, XmlElement xml)
		{
			foreach (var m in GetMembers(obj.GetType()))
			{
				switch (m.Attr)
				{
					case XmlAttribAttribute a:
						var attr = xml.GetAttributeNode(a.Name ?? m.Name);
						if (attr != null && m.Set != null)
							m.Set(obj, StringToValue(attr.Value, m.Type));
						break;
					case XmlElemAttribute e:
						var el = xml.FindElement(e.Name ?? m.Name);
						if (el == null)
							break;
						if (e.Encrypt && m.Type == typeof(string))
							m.Set?.Invoke(obj, SafeDecodeString(el.InnerText));
						else
							LoadMember(obj, m, el);
						break;
					case XmlSubElemAttribute se:
						var sub = xml.FindElement(se.Name ?? m.Name);
						if (sub != null)
							LoadMember(obj, m, sub);
						break;
					case XmlThisAttribute:
						var target = m.Get(obj);
						if (target == null)
						{
							target = CreateInstance(m.Type, obj);
							m.Set?.Invoke(obj, target);
						}
						LoadProperties(target, xml);
						break;
					case XmlCollectionAttribute c:
						var coll = xml.FindElement(m.Name);
						if (coll == null)
							break;
						var list = (IList)m.Get(obj);
						if (list == null)
						{
							if (m.Set == null)
								break;
							list = (IList)CreateInstance(m.Type.IsInterface ? typeof(List<>).MakeGenericType(c.ItemType) : m.Type, obj);
							m.Set(obj, list);
						}
						list.Clear();
						foreach (XmlNode node in coll.ChildNodes)
						{
							if (node is XmlElement itemEl)
								list.Add(LoadValue(itemEl, c.ItemType, null, obj));
						}
						break;
				}
			}
		}

		static void LoadMember(object obj, Member m, XmlElement el)
		{
			var old = IsSimple(m.Type) ? null : m.Get(obj);
			var value = LoadValue(el, m.Type, old, obj);
			if (m.Set != null && !ReferenceEquals(value, old))
				m.Set(obj, value);
		}

		// ----- values -----

		static bool IsSimple(Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
				|| type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid))
				return true;
			var conv = TypeDescriptor.GetConverter(type);
			return conv.GetType() != typeof(TypeConverter) && conv.CanConvertFrom(typeof(string)) && conv.CanConvertTo(typeof(string));
		}

		static string ValueToString(object value)
		{
			switch (value)
			{
				case string s: return s;
				case bool b: return b ? "true" : "false";
				case DateTime dt: return dt.ToString("o", CultureInfo.InvariantCulture);
				case DateTimeOffset dto: return dto.ToString("o", CultureInfo.InvariantCulture);
				case double d: return d.ToString("R", CultureInfo.InvariantCulture);
				case float f: return f.ToString("R", CultureInfo.InvariantCulture);
				case Enum en: return en.ToString();
				case IFormattable fm: return fm.ToString(null, CultureInfo.InvariantCulture);
			}
			return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
		}

		static object StringToValue(string text, Type type)
		{
			var under = Nullable.GetUnderlyingType(type);
			if (under != null)
			{
				if (String.IsNullOrEmpty(text))
					return null;
				type = under;
			}
			if (type == typeof(string) || type == typeof(object))
				return text;
			if (type.IsEnum)
				return Enum.Parse(type, text, true);
			if (type == typeof(DateTime))
				return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			if (type == typeof(DateTimeOffset))
				return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			if (type == typeof(TimeSpan))
				return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
			if (type == typeof(Guid))
				return Guid.Parse(text);
			if (type.IsPrimitive || type == typeof(decimal))
				return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
			return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
		}

		/// <summary>Writes a value of the declared type into el: text, key/value items, list items or nested members.</summary>
		static void SaveValue(object value, Type declared, XmlElement el)
		{
			if (IsSimple(value.GetType()))
			{
				el.InnerText = ValueToString(value);
			}
			else if (value is IDictionary dict)
			{
				foreach (DictionaryEntry pair in dict)
				{
					var item = el.AddChild("Item");
					item.SetAttribute("Key", ValueToString(pair.Key));
					if (pair.Value != null)
						SaveValue(pair.Value, pair.Value.GetType(), item);
					else
						item.SetAttribute("Null", "true");
				}
			}
			else if (value is IList list)
			{
				foreach (var item in list)
				{
					if (item != null)
						SaveValue(item, item.GetType(), el.AddChild("Item"));
				}
			}
			else
			{
				SaveObject(value, declared, el);
			}
		}

		static void SaveObject(object value, Type declared, XmlElement el)
		{
			if (value.GetType() != declared)
				el.SetAttribute(TypeAttr, value.GetType().FullName);
			SaveProperties(value, el);
		}

		/// <summary>Reads a value of the declared type from el; complex values are read into existing (if any) or a new instance.</summary>
		static object LoadValue(XmlElement el, Type declared, object existing, object owner)
		{
			var type = ResolveType(el.GetAttribute(TypeAttr)) ?? existing?.GetType() ?? declared;
			if (IsSimple(type))
				return StringToValue(el.InnerText, type);
			if (type == typeof(object))
				return el.InnerText;
			var res = existing != null && existing.GetType() == type ? existing : CreateInstance(type, owner);
			if (res is IDictionary dict)
			{
				var args = type.IsGenericType ? type.GetGenericArguments() : new[] { typeof(string), typeof(string) };
				dict.Clear();
				foreach (XmlNode node in el.ChildNodes)
				{
					if (node is XmlElement item)
						dict[StringToValue(item.GetAttribute("Key"), args[0])] = item.HasAttribute("Null") ? null : LoadValue(item, args[1], null, owner);
				}
			}
			else if (res is IList list)
			{
				var itemType = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
				list.Clear();
				foreach (XmlNode node in el.ChildNodes)
				{
					if (node is XmlElement item)
						list.Add(LoadValue(item, itemType, null, owner));
				}
			}
			else
			{
				LoadProperties(res, el);
			}
			return res;
		}

		static Type ResolveType(string name)
		{
			if (String.IsNullOrEmpty(name))
				return null;
			return Type.GetType(name) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
		}

		/// <summary>New instance via a parameterless constructor, or one taking the owner, or an uninitialized object.</summary>
		static object CreateInstance(Type type, object owner)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var ctor = type.GetConstructor(flags, null, Type.EmptyTypes, null);
			if (ctor != null)
				return ctor.Invoke(null);
			if (owner != null)
			{
				ctor = type.GetConstructors(flags).FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsInstanceOfType(owner));
				if (ctor != null)
					return ctor.Invoke(new[] { owner });
			}
			if (type.IsValueType)
				return Activator.CreateInstance(type);
			return RuntimeHelpers.GetUninitializedObject(type);
		}

		// ----- member discovery -----

		static List<Member> GetMembers(Type type)
		{
			lock (_members)
			{
				if (_members.TryGetValue(type, out var res))
					return res;
				res = new List<Member>();
				var chain = new List<Type>();
				for (var t = type; t != null && t != typeof(object); t = t.BaseType)
					chain.Insert(0, t);
				const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
				foreach (var t in chain)
				{
					foreach (var mi in t.GetMembers(flags).OrderBy(x => x.MetadataToken))
					{
						var attr = mi.GetCustomAttributes(true).OfType<Attribute>().FirstOrDefault(a => a is XmlElemAttribute || a is XmlAttribAttribute
							|| a is XmlCollectionAttribute || a is XmlSubElemAttribute || a is XmlThisAttribute);
						if (attr == null)
							continue;
						var m = new Member { Name = mi.Name, Attr = attr };
						if (mi is PropertyInfo pi)
						{
							if (pi.GetIndexParameters().Length > 0)
								continue;
							m.Type = pi.PropertyType;
							m.Get = pi.GetValue;
							if (pi.CanWrite)
								m.Set = pi.SetValue;
							else
							{
								var setter = FindSetter(type, pi.Name);
								if (setter != null)
									m.Set = (o, v) => setter.Invoke(o, new[] { v });
							}
						}
						else if (mi is FieldInfo fi)
						{
							m.Type = fi.FieldType;
							m.Get = fi.GetValue;
							if (!fi.IsInitOnly)
								m.Set = fi.SetValue;
						}
						else
						{
							continue;
						}
						// an override or a redeclaration replaces the base member in place
						int idx = res.FindIndex(x => x.Name == m.Name);
						if (idx >= 0)
							res[idx] = m;
						else
							res.Add(m);
					}
				}
				_members[type] = res;
				return res;
			}
		}

		/// <summary>Setter declared on an overridden or base declaration of the property (e.g. a get-only override).</summary>
		static MethodInfo FindSetter(Type type, string name)
		{
			for (var t = type; t != null; t = t.BaseType)
			{
				var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
				var setter = p?.GetSetMethod(true);
				if (setter != null)
					return setter;
			}
			return null;
		}
	}
}
