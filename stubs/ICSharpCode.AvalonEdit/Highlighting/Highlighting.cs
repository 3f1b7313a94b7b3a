// Stand-in for AvalonEdit's highlighting model: IHighlightingDefinition, its named colours and the HighlightingManager registry.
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
	/// The shared registry handed to HighlightingLoader.Load; the program registers no definitions in it.
	/// </summary>
	public class HighlightingManager
	{
		public static HighlightingManager Instance { get; } = new HighlightingManager();
	}
}
