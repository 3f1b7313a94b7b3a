// Stand-in for DbShell's XamlSerializer: writes an object graph (a Batch built in code ...) as a script that ShellLoader loads back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace DbShell.Core.Utility
{
	public static class XamlSerializer
	{
		/// <summary>The script of obj. connection: default connection written to the root (or to a Batch wrapped around it)
		/// when it names none. With throwOnError false, returns null when the object can't be written.</summary>
		public static string Serialize(object obj, string connection = null, bool throwOnError = true)
		{
			try
			{
				var writer = new Writer();
				var root = writer.WriteObject(obj);
				if (!string.IsNullOrEmpty(connection))
				{
					var conProp = XamlTypeInfo.FindProperty(obj.GetType(), "Connection");
					if (conProp != null && conProp.PropertyType == typeof(string) && conProp.CanWrite)
					{
						if (string.IsNullOrEmpty((string)conProp.GetValue(obj)))
						{
							root.SetAttribute("Connection", connection);
						}
					}
					else if (typeof(XamlSerializer).Assembly.GetType("DbShell.Core.Batch") != null)
					{
						var batch = writer.Doc.CreateElement("Batch");
						batch.SetAttribute("Connection", connection);
						batch.AppendChild(root);
						root = batch;
					}
				}
				writer.Doc.AppendChild(root);
				foreach (var ns in writer.Prefixes)
				{
					root.SetAttribute("xmlns:" + ns.Value, ns.Key);
				}
				var sw = new StringWriter();
				using (var xw = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true, IndentChars = "\t", OmitXmlDeclaration = true }))
				{
					writer.Doc.Save(xw);
				}
				return sw.ToString();
			}
			catch
			{
				if (throwOnError)
				{
					throw;
				}
				return null;
			}
		}

		class Writer
		{
			public readonly XmlDocument Doc = new XmlDocument();
			public readonly Dictionary<string, string> Prefixes = new Dictionary<string, string>();
			readonly HashSet<object> _path = new HashSet<object>(ReferenceEqualityComparer.Instance);

			XmlElement CreateElement(Type type, string suffix = null)
			{
				string name = type.Name + (suffix != null ? "." + suffix : "");
				if (type.Namespace == "DbShell.Core" && type.Assembly == typeof(XamlSerializer).Assembly)
				{
					return Doc.CreateElement(name);
				}
				string uri = type.Namespace == "System" ? "clr-namespace:System;assembly=System.Private.CoreLib"
					: "clr-namespace:" + type.Namespace + ";assembly=" + type.Assembly.GetName().Name;
				if (!Prefixes.TryGetValue(uri, out string prefix))
				{
					prefix = "p" + (Prefixes.Count + 1);
					Prefixes[uri] = prefix;
				}
				return Doc.CreateElement(prefix, name, uri);
			}

			public XmlElement WriteObject(object obj)
			{
				var type = obj.GetType();
				if (type.IsGenericType)
				{
					throw new InvalidOperationException("Cannot write generic type " + type.Name);
				}
				var elem = CreateElement(type);
				if (XamlTypeInfo.IsSimpleType(type))
				{
					elem.InnerText = XamlTypeInfo.ToText(null, obj);
					return elem;
				}
				if (!_path.Add(obj))
				{
					throw new InvalidOperationException("Cycle in object graph at " + type.Name);
				}
				if (type.GetConstructor(Type.EmptyTypes) == null)
				{
					throw new InvalidOperationException(type.Name + " can't be stored in a script (no parameterless constructor)");
				}
				object defaults = null;
				try
				{
					defaults = Activator.CreateInstance(type);
				}
				catch
				{
				}
				var content = XamlTypeInfo.GetContentProperty(type);
				foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
				{
					if (prop.GetIndexParameters().Length > 0 || prop.GetGetMethod() == null || XamlTypeInfo.FindProperty(type, prop.Name) != prop)
					{
						continue;
					}
					object value;
					try
					{
						value = prop.GetValue(obj);
					}
					catch
					{
						continue;
					}
					if (value == null || value is Delegate || value is Type)
					{
						continue;
					}
					bool canWrite = prop.GetSetMethod() != null;
					bool isContent = prop == content;
					if (XamlTypeInfo.IsSimpleType(value.GetType()))
					{
						if (!canWrite || (defaults != null && Equals(value, prop.GetValue(defaults))))
						{
							continue;
						}
						if (isContent && value is string text)
						{
							elem.AppendChild(text.Contains("]]>") ? (XmlNode)Doc.CreateTextNode(text) : Doc.CreateCDataSection(text));
						}
						else if (!(value is string) && !XamlTypeInfo.IsSimpleType(prop.PropertyType))
						{
							// declared as object: keep the value's type
							elem.AppendChild(CreateElement(type, prop.Name)).AppendChild(WriteObject(value));
						}
						else
						{
							elem.SetAttribute(prop.Name, XamlTypeInfo.ToText(prop, value));
						}
					}
					else if (value is IEnumerable items && !(value is IDictionary) && XamlTypeInfo.IsCollectionType(prop.PropertyType))
					{
						if (!canWrite && !(value is IList list && !list.IsFixedSize) && value.GetType().GetMethod("Add") == null)
						{
							// computed sequence: nothing the loader could fill
							continue;
						}
						var target = isContent ? elem : CreateElement(type, prop.Name);
						foreach (var item in items)
						{
							if (item != null)
							{
								target.AppendChild(WriteObject(item));
							}
						}
						if (target != elem && target.HasChildNodes)
						{
							elem.AppendChild(target);
						}
					}
					else if (canWrite && !(value is IDictionary))
					{
						var child = WriteObject(value);
						if (isContent)
						{
							elem.AppendChild(child);
						}
						else
						{
							elem.AppendChild(CreateElement(type, prop.Name)).AppendChild(child);
						}
					}
				}
				_path.Remove(obj);
				return elem;
			}
		}
	}
}
