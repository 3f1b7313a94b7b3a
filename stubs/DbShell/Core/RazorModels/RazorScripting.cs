// Stand-in for DbShell's Razor scripting: renders a Razor template text with a model, through RazorLight.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using DbShell.Common;
using Microsoft.CodeAnalysis;
using RazorLight;
using RazorLight.Compilation;

namespace DbShell.Core.RazorModels
{
	public static class RazorScripting
	{
		static RazorLightEngine _engine;
		static readonly object _lock = new object();

		/// <summary>Renders the template with the model; init sets up the template object (an IRazorTemplate) before it runs.
		/// A template without @inherits or @model derives from RazorTemplate&lt;dynamic&gt;.</summary>
		public static void ParseRazor(string template, Action<string> output, object model, Action<IRazorTemplate, IShellContext> init = null, IShellContext context = null)
		{
			if (!template.Contains("@inherits") && !template.Contains("@model"))
			{
				template = "@inherits DbShell.Core.RazorModels.RazorTemplate<dynamic>\n" + template;
			}
			var engine = GetEngine();
			string key = "tpl" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(template)));
			ITemplatePage page;
			lock (_lock)
			{
				engine.Options.DynamicTemplates[key] = template;
				try
				{
					page = engine.CompileTemplateAsync(key).GetAwaiter().GetResult();
				}
				catch (TemplateCompilationException ex)
				{
					// The program reports compile errors through RazorEngine's exception, one line per error.
					throw new RazorEngine.Templating.TemplateCompilationException(ex.CompilationDiagnostics.Select(d => new CompilerError(null,
						d.LineSpan.HasValue ? d.LineSpan.Value.StartLinePosition.Line + 1 : 0,
						d.LineSpan.HasValue ? d.LineSpan.Value.StartLinePosition.Character + 1 : 0, "", d.ErrorMessage)));
				}
			}
			if (init != null && page is IRazorTemplate tpl)
			{
				init(tpl, context);
			}
			output(engine.RenderTemplateAsync<object>(page, model, (System.Dynamic.ExpandoObject)null).GetAwaiter().GetResult());
		}

		public static string ParseRazor(string template, object model, IShellContext context)
		{
			var sb = new StringBuilder();
			ParseRazor(template, x => sb.Append(x), model, null, context);
			return sb.ToString();
		}

		static RazorLightEngine GetEngine()
		{
			lock (_lock)
			{
				if (_engine == null)
				{
					var options = new RazorLightOptions { DisableEncoding = true, CachingProvider = new RazorLight.Caching.MemoryCachingProvider() };
					var project = new RazorLight.Razor.NoRazorProject();
					// RazorLight's own Razor engine setup (with its @model/@inherits directives) is internal
					var razor = (Microsoft.AspNetCore.Razor.Language.RazorEngine)typeof(RazorLightEngine).Assembly
						.GetType("RazorLight.DefaultRazorEngine").GetProperty("Instance").GetValue(null);
					var generator = new RazorLight.Generation.RazorSourceGenerator(razor, project, options.Namespaces);
					var compiler = new RazorTemplateCompiler(generator, new RoslynCompilationService(new LoadedAssemblyReferences(), typeof(RazorScripting).Assembly, null), project, options);
					_engine = new RazorLightEngine(new EngineHandler(options, compiler, new TemplateFactoryProvider(), options.CachingProvider));
				}
				return _engine;
			}
		}

		/// <summary>References for compiling templates: the runtime and every loaded assembly (the program's types included),
		/// without needing the host's compilation context.</summary>
		class LoadedAssemblyReferences : IMetadataReferenceManager
		{
			public HashSet<MetadataReference> AdditionalMetadataReferences { get; } = new HashSet<MetadataReference>();

			public IReadOnlyList<MetadataReference> Resolve(Assembly assembly)
			{
				var paths = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
				paths.AddRange(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)).Select(a => a.Location));
				return paths.GroupBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase).Select(g => (MetadataReference)MetadataReference.CreateFromFile(g.Last())).ToList();
			}
		}
	}
}
