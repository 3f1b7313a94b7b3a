// Stand-in for RazorEngine's TemplateCompilationException: a template failed to compile, with the compiler's errors.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RazorEngine.Templating
{
	public class TemplateCompilationException : Exception
	{
		public TemplateCompilationException(IEnumerable<CompilerError> errors)
			: base(BuildMessage(errors))
		{
			Errors = new ReadOnlyCollection<CompilerError>(errors.ToList());
		}

		/// <summary>
		/// The compiler's errors and warnings, each with its line, column, number and text.
		/// </summary>
		public ReadOnlyCollection<CompilerError> Errors { get; private set; }

		static string BuildMessage(IEnumerable<CompilerError> errors)
		{
			var list = errors.Where(e => !e.IsWarning).ToList();
			if (list.Count == 0)
				return "Unable to compile template.";
			return "Unable to compile template. " + String.Join(Environment.NewLine, list.Select(e => String.Format("({0}:{1}) {2}", e.Line, e.Column, e.ErrorText)));
		}
	}
}
