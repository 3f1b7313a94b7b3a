// Stand-in for DbShell's LoadModule: loads an assembly of commands so that scripts can use its classes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DbShell.Common;
using DbShell.Core.Utility;

namespace DbShell.Core
{
	public class LoadModule : RunnableBase
	{
		/// <summary>Assembly file, relative to the script or the program's folder.</summary>
		public string File { get; set; }

		protected override void DoRun(IShellContext context)
		{
			string file = context.Replace(File);
			string name = Path.GetFileNameWithoutExtension(file);
			// the standard modules (DbShell.DataSet, DbShell.RelatedDataSync ...) are part of this assembly
			if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name) || typeof(LoadModule).Assembly.GetExportedTypes().Any(t => t.Namespace == name))
				return;
			string path = context.ResolveFile(file, ResolveFileMode.Input);
			if (!System.IO.File.Exists(path))
				path = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(file));
			if (!System.IO.File.Exists(path))
				throw new Exception("DBSH-00000 Module not found: " + file);
			Assembly.LoadFrom(path);
			context.OutputMessage("Loaded module " + name);
		}
	}
}
