// Stand-in for DbShell's IOTool: stream copying and file name helpers.
using System;
using System.IO;

namespace DbShell.Driver.Common.Utility
{
	public static class IOTool
	{
		public static void CopyStream(Stream source, Stream target)
		{
			source.CopyTo(target);
		}

		/// <summary>True when the file lies in the directory or any of its subdirectories.</summary>
		public static bool FileIsInDirectory(string file, string directory)
		{
			if (String.IsNullOrEmpty(file) || String.IsNullOrEmpty(directory))
				return false;
			var dir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(file).StartsWith(dir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
		}

		/// <summary>Full path of a file named like name in folder that does not exist yet: name, name-2, name-3 ...</summary>
		public static string GenerateFileName(string folder, string name)
		{
			var res = Path.Combine(folder, name);
			var baseName = Path.GetFileNameWithoutExtension(name);
			var ext = Path.GetExtension(name);
			for (int i = 2; File.Exists(res) || Directory.Exists(res); i++)
				res = Path.Combine(folder, baseName + "-" + i + ext);
			return res;
		}
	}
}
