// Stand-in for DbShell's ShellLoader: reads a script (XAML-like XML whose elements are command classes) into objects.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using DbShell.Common;
using DbShell.Core.Utility;

namespace DbShell.Core.Runtime
{
	/// <summary>
	/// Element name = class: in DbShell.Core and the other DbShell namespaces, then in the loaded assemblies (modules, the program);
	/// xmlns="clr-namespace:NS;assembly=ASM" names it exactly. Attributes set properties from text, "Type.Property" elements set
	/// properties to objects or fill collections, other child elements and text go to the content property.
	/// </summary>
	public static class ShellLoader
	{
		static readonly ConcurrentDictionary<string, Type> _types = new ConcurrentDictionary<string, Type>();

		public static object LoadString(string text)
		{
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.LoadXml(text);
			return CreateObject(doc.DocumentElement);
		}

		static object CreateObject(XmlElement elem)
		{
			var type = ResolveType(elem.LocalName, elem.NamespaceURI);
			if (XamlTypeInfo.IsSimpleType(type))
			{
				return XamlTypeInfo.FromText(null, type, elem.InnerText);
			}
			var obj = Activator.CreateInstance(type);
			foreach (XmlAttribute attr in elem.Attributes)
			{
				if (attr.Name == "xmlns" || attr.Prefix == "xmlns" || attr.Prefix == "x" || attr.Prefix == "xml")
				{
					continue;
				}
				var prop = GetProperty(type, attr.LocalName);
				prop.SetValue(obj, XamlTypeInfo.FromText(prop, prop.PropertyType, attr.Value));
			}
			var content = XamlTypeInfo.GetContentProperty(type);
			string text = null, cdata = null;
			foreach (XmlNode node in elem.ChildNodes)
			{
				if (node is XmlElement child)
				{
					int dot = child.LocalName.IndexOf('.');
					if (dot >= 0)
					{
						SetProperty(obj, GetProperty(type, child.LocalName.Substring(dot + 1)), child);
					}
					else
					{
						AddContent(obj, content ?? throw new Exception(type.Name + " has no content property for <" + child.LocalName + ">"), CreateObject(child));
					}
				}
				else if (node is XmlCDataSection)
				{
					cdata += node.Value;
				}
				else if (node is XmlText)
				{
					text += node.Value;
				}
			}
			// CDATA is taken verbatim, plain text without its surrounding indentation lines
			text = cdata ?? (string.IsNullOrWhiteSpace(text) ? null : TrimText(text));
			if (text != null)
			{
				if (content == null)
				{
					throw new Exception(type.Name + " has no content property for its text");
				}
				content.SetValue(obj, XamlTypeInfo.FromText(content, content.PropertyType, text));
			}
			return obj;
		}

		/// <summary>Text content without the indentation lines that surround it.</summary>
		static string TrimText(string text)
		{
			text = text.Replace("\r\n", "\n");
			int start = 0;
			while (start < text.Length && text[start] != '\n' && char.IsWhiteSpace(text[start]))
			{
				start++;
			}
			if (start < text.Length && text[start] == '\n')
			{
				text = text.Substring(start + 1);
			}
			int end = text.LastIndexOf('\n');
			if (end >= 0 && string.IsNullOrWhiteSpace(text.Substring(end)))
			{
				text = text.Substring(0, end);
			}
			return text;
		}

		static PropertyInfo GetProperty(Type type, string name)
		{
			return XamlTypeInfo.FindProperty(type, name) ?? throw new Exception("Unknown property " + name + " of " + type.Name);
		}

		static void SetProperty(object obj, PropertyInfo prop, XmlElement propElem)
		{
			var children = propElem.ChildNodes.OfType<XmlElement>().ToList();
			var current = prop.GetValue(obj);
			if (XamlTypeInfo.IsCollectionType(prop.PropertyType) || (current != null && XamlTypeInfo.IsCollectionType(current.GetType()) && children.Count != 1))
			{
				foreach (var child in children)
				{
					AddContent(obj, prop, CreateObject(child));
				}
				return;
			}
			if (children.Count == 0 && !XamlTypeInfo.IsSimpleType(prop.PropertyType))
			{
				return;
			}
			object value = children.Count == 1 ? CreateObject(children[0]) : XamlTypeInfo.FromText(prop, prop.PropertyType, propElem.InnerText);
			prop.SetValue(obj, XamlTypeInfo.ChangeType(value, prop.PropertyType));
		}

		static void AddContent(object obj, PropertyInfo prop, object value)
		{
			if (!XamlTypeInfo.IsCollectionType(prop.PropertyType))
			{
				prop.SetValue(obj, XamlTypeInfo.ChangeType(value, prop.PropertyType));
				return;
			}
			var list = prop.GetValue(obj);
			if (prop.PropertyType.IsArray)
			{
				// arrays grow by one item
				var items = ((IEnumerable)list ?? new object[0]).Cast<object>().Append(XamlTypeInfo.ChangeType(value, prop.PropertyType.GetElementType())).ToList();
				var array = Array.CreateInstance(prop.PropertyType.GetElementType(), items.Count);
				for (int i = 0; i < items.Count; i++)
				{
					array.SetValue(items[i], i);
				}
				prop.SetValue(obj, array);
				return;
			}
			if (list == null)
			{
				list = XamlTypeInfo.CreateCollection(prop.PropertyType);
				prop.SetValue(obj, list);
			}
			XamlTypeInfo.AddItem(list, value);
		}

		static Type ResolveType(string name, string ns)
		{
			return _types.GetOrAdd(ns + "|" + name, key => FindType(name, ns) ?? throw new Exception("Unknown element " + name + (string.IsNullOrEmpty(ns) ? "" : " (" + ns + ")")));
		}

		static Type FindType(string name, string ns)
		{
			var own = typeof(ShellLoader).Assembly;
			if (ns != null && ns.StartsWith("clr-namespace:"))
			{
				var parts = ns.Substring("clr-namespace:".Length).Split(';');
				string fullName = parts[0] + "." + name;
				var asmPart = parts.Skip(1).FirstOrDefault(x => x.StartsWith("assembly="));
				string asmName = asmPart?.Substring("assembly=".Length);
				if (parts[0] == "System")
				{
					return Type.GetType(fullName);
				}
				if (string.IsNullOrEmpty(asmName) || asmName == own.GetName().Name)
				{
					return own.GetType(fullName);
				}
				var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName);
				if (asm == null)
				{
					try
					{
						asm = Assembly.Load(asmName);
					}
					catch
					{
						// module names such as DbShell.DataSet live in this assembly
						return own.GetType(fullName) ?? FindType(name, null);
					}
				}
				return asm.GetType(fullName);
			}
			var ownTypes = LoadableTypes(own).Where(t => t.Name == name && t.Namespace != null && t.Namespace.StartsWith("DbShell.") && IsCreatable(t)).ToList();
			var res = ownTypes.FirstOrDefault(t => t.Namespace == "DbShell.Core") ?? ownTypes.OrderBy(t => t.Namespace, StringComparer.Ordinal).FirstOrDefault();
			if (res != null)
			{
				return res;
			}
			var system = Type.GetType("System." + name);
			if (system != null && XamlTypeInfo.IsSimpleType(system))
			{
				return system;
			}
			var candidates = new List<Type>();
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (asm.IsDynamic)
				{
					continue;
				}
				candidates.AddRange(LoadableTypes(asm).Where(t => t.Name == name && IsCreatable(t)));
			}
			return candidates.FirstOrDefault(t => typeof(IRunnable).IsAssignableFrom(t) || typeof(ITabularDataSource).IsAssignableFrom(t) || typeof(ITabularDataTarget).IsAssignableFrom(t))
				?? candidates.FirstOrDefault();
		}

		/// <summary>The public types of the assembly; when some can't load (a missing dependency), those that do.</summary>
		static IEnumerable<Type> LoadableTypes(Assembly asm)
		{
			Type[] types;
			try
			{
				types = asm.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				types = e.Types;
			}
			catch (Exception)
			{
				return Type.EmptyTypes;
			}
			return types.Where(t => t != null && t.IsVisible);
		}

		static bool IsCreatable(Type type)
		{
			return type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition && type.GetConstructor(Type.EmptyTypes) != null;
		}
	}
}
