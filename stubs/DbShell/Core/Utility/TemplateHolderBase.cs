// Stand-in for DbShell's TemplateHolderBase: a command holding a Razor template, inline (script content) or in a file.
using DbShell.Common;
using DbShell.Driver.Common.Utility;

namespace DbShell.Core.Utility
{
	[XamlContent("Template")]
	public abstract class TemplateHolderBase : RunnableBase
	{
		/// <summary>Template file, relative to the script's directory; used when Template is empty.</summary>
		[XamlProperty]
		public string File { get; set; }

		[XamlProperty]
		public string Template { get; set; }

		public string LoadTemplate(IShellContext context)
		{
			if (!string.IsNullOrEmpty(Template) || string.IsNullOrEmpty(File))
			{
				return Template ?? "";
			}
			return System.IO.File.ReadAllText(context.ResolveFile(context.Replace(File), ResolveFileMode.Input));
		}
	}
}
