// Stand-in for DbShell's structure base classes: database objects, named (schema-qualified) objects and the XML helpers of the structure model.
using System;
using System.Xml;

namespace DbShell.Driver.Common.Structure
{
	public enum DatabaseObjectType
	{
		Table,
		View,
		Column,
		Pk,
		Unique,
		Index,
		ForeignKey,
		Check,
		StoredProcedure,
		Function,
		Trigger,
		PK = Pk,
		UNIQUE = Unique,
		INDEX = Index,
	}

	public abstract class DatabaseObjectInfo
	{
		/// <summary>Stable identity across renames and clones (pairs old and new objects when altering).</summary>
		public string GroupId { get; set; } = Guid.NewGuid().ToString();

		public abstract DatabaseObjectType ObjectType { get; }

		internal virtual void Save(XmlElement xml)
		{
			xml.SetAttribute("GroupId", GroupId);
		}

		internal virtual void Load(XmlElement xml)
		{
			GroupId = xml.HasAttribute("GroupId") ? xml.GetAttribute("GroupId") : Guid.NewGuid().ToString();
		}
	}

	/// <summary>Table, view or routine: has a schema-qualified name and an owning database.</summary>
	public abstract class NamedObjectInfo : DatabaseObjectInfo
	{
		protected NamedObjectInfo(DatabaseInfo database)
		{
			OwnerDatabase = database;
		}

		public DatabaseInfo OwnerDatabase { get; set; }
		public NameWithSchema FullName { get; set; }

		public string Name
		{
			get { return FullName?.Name; }
			set { FullName = new NameWithSchema(Schema, value); }
		}

		public string Schema
		{
			get { return FullName?.Schema; }
			set { FullName = new NameWithSchema(value, Name); }
		}

		/// <summary>Server object id, if the analyser reads one.</summary>
		public string ObjectId { get; set; }

		public override string ToString()
		{
			return FullName?.ToString();
		}

		internal override void Save(XmlElement xml)
		{
			base.Save(xml);
			XmlHelper.Set(xml, "Schema", Schema);
			XmlHelper.Set(xml, "Name", Name);
			XmlHelper.Set(xml, "ObjectId", ObjectId);
		}

		internal override void Load(XmlElement xml)
		{
			base.Load(xml);
			FullName = new NameWithSchema(XmlHelper.Get(xml, "Schema"), XmlHelper.Get(xml, "Name"));
			ObjectId = XmlHelper.Get(xml, "ObjectId");
		}
	}

	internal static class XmlHelper
	{
		public static void Set(XmlElement xml, string name, string value)
		{
			if (value != null) xml.SetAttribute(name, value);
		}

		public static void Set(XmlElement xml, string name, bool value)
		{
			if (value) xml.SetAttribute(name, "1");
		}

		public static void Set(XmlElement xml, string name, int value)
		{
			if (value != 0) xml.SetAttribute(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		public static string Get(XmlElement xml, string name)
		{
			return xml.HasAttribute(name) ? xml.GetAttribute(name) : null;
		}

		public static bool GetBool(XmlElement xml, string name)
		{
			return xml.GetAttribute(name) == "1";
		}

		public static int GetInt(XmlElement xml, string name)
		{
			return xml.HasAttribute(name) ? Int32.Parse(xml.GetAttribute(name), System.Globalization.CultureInfo.InvariantCulture) : 0;
		}

		public static T GetEnum<T>(XmlElement xml, string name) where T : struct
		{
			return xml.HasAttribute(name) ? (T)Enum.Parse(typeof(T), xml.GetAttribute(name)) : default(T);
		}

		public static XmlElement Add(XmlElement xml, string name)
		{
			var res = xml.OwnerDocument.CreateElement(name);
			xml.AppendChild(res);
			return res;
		}

		public static void SetText(XmlElement xml, string name, string value)
		{
			if (value != null) Add(xml, name).InnerText = value;
		}

		public static string GetText(XmlElement xml, string name)
		{
			return (xml.SelectSingleNode(name) as XmlElement)?.InnerText;
		}

		public static XmlDocument NewDocument()
		{
			var doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("Root"));
			return doc;
		}
	}
}
