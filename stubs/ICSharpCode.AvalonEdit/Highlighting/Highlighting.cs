// Stand-in for AvalonEdit's highlighting model: IHighlightingDefinition, its named colours and the HighlightingManager registry.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Highlighting
{
	public interface IHighlightingDefinition
	{
		string Name { get; }

		IEnumerable<HighlightingColor> NamedHighlightingColors { get; }
	}

	/// <summary>
	/// A named colour of a definition; null members leave the editor's own value.
	/// </summary>
	public class HighlightingColor
	{
		public string Name { get; set; }

		public Color? Foreground { get; set; }

		public Color? Background { get; set; }

		public FontWeight? FontWeight { get; set; }

		public FontStyle? FontStyle { get; set; }
	}

	/// <summary>
	/// Definitions by name, shared through Instance.
	/// </summary>
	public class HighlightingManager
	{
		readonly Dictionary<string, IHighlightingDefinition> _definitions = new Dictionary<string, IHighlightingDefinition>(StringComparer.OrdinalIgnoreCase);

		public static HighlightingManager Instance { get; } = new HighlightingManager();

		public void RegisterHighlighting(string name, string[] extensions, IHighlightingDefinition highlighting)
		{
			_definitions[name] = highlighting;
		}

		/// <summary>
		/// Null when no definition has that name.
		/// </summary>
		public IHighlightingDefinition GetDefinition(string name)
		{
			IHighlightingDefinition definition;
			return _definitions.TryGetValue(name, out definition) ? definition : null;
		}
	}
}
