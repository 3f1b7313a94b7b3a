using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Jobs
{
	/// <summary>
	/// "Quick export" file dialog: the user picks the file and, through the file type, one of the
	/// registered export formats. The last format, and the last file of each exported object, are
	/// remembered in the project cache.
	/// </summary>
	public class TableDataExporter
	{
		const string FormatCacheKey = "QuickExportFormat";
		const string FileCacheKey = "QuickExportFile[{0}]";

		string _defaultName;
		string _objectKey;

		/// <summary>
		/// defaultName proposes the file name (it may hold the _NAME_ and _INDEX_ placeholders);
		/// objectKey identifies the exported object, or is null when several are exported.
		/// </summary>
		public TableDataExporter(string defaultName, string objectKey)
		{
			_defaultName = defaultName;
			_objectKey = objectKey;
		}

		public string FileName { get; private set; }

		public SaveTableFormat Format { get; private set; }

		/// <summary>
		/// Shown again after an error, the dialog starts from the previous choice.
		/// </summary>
		public bool ShowDialog()
		{
			var formats = ModuleManager.Instance.SaveTableFormats;
			if (formats.Count == 0)
			{
				Injecting.Dialog.Error("No export format is available");
				return false;
			}
			var cache = DatabaseProject.Instance?.KeyValueCache;

			var format = Format
				?? formats.FirstOrDefault(x => x.DisplayName == cache?[FormatCacheKey])
				?? formats.FirstOrDefault(x => x.IsDefault)
				?? formats[0];
			string file = FileName;
			if (file == null && _objectKey != null && cache != null)
				file = cache[String.Format(FileCacheKey, _objectKey)];
			if (file == null)
				file = MakeFileName(_defaultName) + "." + format.Extension;

			var dlg = new SaveFileDialog();
			dlg.Filter = String.Join("|", formats.Select(x => String.Format("{0} (*.{1})|*.{1}", x.DisplayName, x.Extension)));
			dlg.FilterIndex = formats.IndexOf(format) + 1;
			dlg.FileName = Path.GetFileName(file);
			if (Path.IsPathRooted(file))
				dlg.InitialDirectory = Path.GetDirectoryName(file);
			dlg.AddExtension = true;
			// Names with placeholders are expanded later, so such a file can't be checked here.
			dlg.OverwritePrompt = !file.Contains("_NAME_") && !file.Contains("_INDEX_");
			if (dlg.ShowDialog() != true)
				return false;

			Format = formats[Math.Max(0, Math.Min(formats.Count - 1, dlg.FilterIndex - 1))];
			FileName = dlg.FileName;
			if (cache != null)
			{
				cache[FormatCacheKey] = Format.DisplayName;
				if (_objectKey != null)
					cache[String.Format(FileCacheKey, _objectKey)] = FileName;
			}
			return true;
		}

		/// <summary>
		/// Replaces the characters that a file name can't hold, e.g. "dbo.a/b" gives "dbo.a_b".
		/// </summary>
		static string MakeFileName(string name)
		{
			if (String.IsNullOrEmpty(name))
				return "export";
			foreach (char c in Path.GetInvalidFileNameChars())
				name = name.Replace(c, '_');
			return name;
		}
	}
}
