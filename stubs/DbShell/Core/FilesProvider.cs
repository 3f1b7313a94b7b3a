// Stand-in for DbShell's FilesProvider: the files matching a path with wildcards (e.g. C:\in\*.csv), in name order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DbShell.Common;

namespace DbShell.Core
{
	public class FilesProvider
	{
		public string Filter { get; set; }

		internal IEnumerable<string> GetFiles(IShellContext context)
		{
			string filter = context.ResolveFile(context.Replace(Filter), ResolveFileMode.Input);
			string dir = Path.GetDirectoryName(filter);
			if (String.IsNullOrEmpty(dir)) dir = ".";
			if (!Directory.Exists(dir))
				return new string[0];
			return Directory.GetFiles(dir, Path.GetFileName(filter)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
		}
	}
}
