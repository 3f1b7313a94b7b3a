// Stand-in for DbShell's XML persistence attributes: mark the members that XmlTool writes and reads.
using System;
using System.Xml;

namespace DbShell.Driver.Common.Utility
{
	/// <summary>Value stored as a child element (name = Name or the member name).</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class XmlElemAttribute : Attribute
	{
		public XmlElemAttribute()
		{
		}

		public XmlElemAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
		/// <summary>The text is stored encrypted (passwords).</summary>
		public bool Encrypt { get; set; }
	}

	/// <summary>Value stored as an attribute of the object's element.</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class XmlAttribAttribute : Attribute
	{
		public XmlAttribAttribute()
		{
		}

		public XmlAttribAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
	}

	/// <summary>Collection stored as one child element per item (name = ItemName or the member name).</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class XmlCollectionAttribute : Attribute
	{
		public XmlCollectionAttribute(Type itemType)
		{
			ItemType = itemType;
		}

		public XmlCollectionAttribute(Type itemType, string itemName)
		{
			ItemType = itemType;
			ItemName = itemName;
		}

		public Type ItemType { get; private set; }
		public string ItemName { get; private set; }
	}

	/// <summary>Object stored in a nested child element (name = Name or the member name).</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class XmlSubElemAttribute : Attribute
	{
		public XmlSubElemAttribute()
		{
		}

		public XmlSubElemAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
	}

	/// <summary>Object whose members are stored directly in the owner's element.</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class XmlThisAttribute : Attribute
	{
	}

	/// <summary>Member settable from a DbShell (XAML-like) script.</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class XamlPropertyAttribute : Attribute
	{
	}

	/// <summary>Object that writes and reads its XML itself; XmlTool.SaveProperties/LoadProperties call these.</summary>
	public interface IExplicitXmlPersistent
	{
		void SaveToXml(XmlElement xml);
		void LoadFromXml(XmlElement xml);
	}
}
