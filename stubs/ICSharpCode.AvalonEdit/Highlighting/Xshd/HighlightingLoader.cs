// Stand-in for AvalonEdit's HighlightingLoader: reads an .xshd syntax definition into an IHighlightingDefinition.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
	public static class HighlightingLoader
	{
		/// <summary>
		/// Reads a &lt;SyntaxDefinition name="..."&gt; document: its name and its &lt;Color&gt; entries
		/// (name, foreground, background, fontWeight, fontStyle). No definition is registered in resolver, so
		/// an &lt;Import&gt; brings nothing in.
		/// </summary>
		public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager resolver)
		{
			var root = XDocument.Load(reader).Root;
			if (root == null || root.Name.LocalName != "SyntaxDefinition")
				throw new XmlException("The root element of a syntax definition must be SyntaxDefinition.");
			var name = (string)root.Attribute("name");
			if (string.IsNullOrEmpty(name))
				throw new XmlException("The SyntaxDefinition has no name.");
			var colors = new List<HighlightingColor>();
			// Only top-level Color elements are read, so RuleSet, Span and Keywords elements are
			// skipped and the definition has no rules for colouring text, unlike AvalonEdit, whose
			// loader turns them into the definition's main rule set.
			foreach (var element in root.Elements().Where(e => e.Name.LocalName == "Color"))
			{
				colors.Add(new HighlightingColor
				{
					Name = (string)element.Attribute("name"),
					Foreground = ParseColor((string)element.Attribute("foreground")),
					Background = ParseColor((string)element.Attribute("background")),
					FontWeight = element.Attribute("fontWeight") == null ? (FontWeight?)null : (FontWeight)new FontWeightConverter().ConvertFromInvariantString((string)element.Attribute("fontWeight")),
					FontStyle = element.Attribute("fontStyle") == null ? (FontStyle?)null : (FontStyle)new FontStyleConverter().ConvertFromInvariantString((string)element.Attribute("fontStyle")),
				});
			}
			return new XshdHighlightingDefinition(name, colors);
		}

		static Color? ParseColor(string value)
		{
			if (string.IsNullOrEmpty(value))
				return null;
			return (Color)ColorConverter.ConvertFromString(value);
		}

		sealed class XshdHighlightingDefinition : IHighlightingDefinition
		{
			public XshdHighlightingDefinition(string name, List<HighlightingColor> colors)
			{
				Name = name;
				NamedHighlightingColors = colors;
			}

			public string Name { get; private set; }

			public IEnumerable<HighlightingColor> NamedHighlightingColors { get; private set; }

			public override string ToString()
			{
				return Name;
			}
		}
	}
}
