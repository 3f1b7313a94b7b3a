// Stand-in for DbShell's TextHolderBase: a command holding a text, inline (script content) or in a file; *.cshtml files are Razor templates.
using System;
using DbShell.Common;
using DbShell.Core.RazorModels;
using DbShell.Driver.Common.Utility;

namespace DbShell.Core.Utility
{
	[XamlContent("Text")]
	public abstract class TextHolderBase : RunnableBase
	{
		[XamlProperty]
		public string File { get; set; }

		[XamlProperty]
		public string Text { get; set; }

		/// <summary>The inline text, or the file's content; a .cshtml file is rendered as a Razor template with the given model.</summary>
		public string LoadTextContent(object model, IShellContext context)
		{
			if (!string.IsNullOrEmpty(Text) || string.IsNullOrEmpty(File))
			{
				return Text ?? "";
			}
			string file = context.ResolveFile(context.Replace(File), ResolveFileMode.Input);
			string text = System.IO.File.ReadAllText(file);
			if (file.EndsWith(".cshtml", StringComparison.OrdinalIgnoreCase))
			{
				return RazorScripting.ParseRazor(text, model, context);
			}
			return text;
		}
	}
}
