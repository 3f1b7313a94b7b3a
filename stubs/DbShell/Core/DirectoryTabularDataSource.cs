// Stand-in for DbShell's DirectoryTabularDataSource: the rows of all files like PrimaryFile (same folder and extension), read in turn through a template source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DbShell.Common;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Structure;

namespace DbShell.Core
{
	public class DirectoryTabularDataSource : ITabularDataSource
	{
		/// <summary>Source reading the file named by the variable PropertyName.</summary>
		public ITabularDataSource SourceTemplate { get; set; }
		public string PropertyName { get; set; }
		/// <summary>File giving the folder, the extension and the row format.</summary>
		public string PrimaryFile { get; set; }

		IShellContext FileContext(IShellContext context, string file)
		{
			var res = context.CreateChildContext();
			res.SetVariable(PropertyName, file);
			return res;
		}

		public TableInfo GetRowFormat(IShellContext context)
		{
			return SourceTemplate.GetRowFormat(FileContext(context, context.Replace(PrimaryFile)));
		}

		public ICdlReader CreateReader(IShellContext context)
		{
			string primary = context.ResolveFile(context.Replace(PrimaryFile), ResolveFileMode.Input);
			var files = Directory.GetFiles(Path.GetDirectoryName(primary), "*" + Path.GetExtension(primary)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
			return new ConcatReader(GetRowFormat(context), files.Select(f => (Func<ICdlReader>)(() => SourceTemplate.CreateReader(FileContext(context, f)))));
		}

		public override string ToString()
		{
			return PrimaryFile;
		}

		/// <summary>Rows of several readers in turn, their columns matched by name to the given structure.</summary>
		class ConcatReader : CdlReaderBase
		{
			readonly TableInfo _structure;
			readonly IEnumerator<Func<ICdlReader>> _sources;
			ICdlReader _current;
			int[] _map;

			public ConcatReader(TableInfo structure, IEnumerable<Func<ICdlReader>> sources)
			{
				_structure = structure;
				_sources = sources.GetEnumerator();
			}

			public override TableInfo Structure
			{
				get { return _structure; }
			}

			public override bool Read()
			{
				while (true)
				{
					if (_current != null && _current.Read())
						return true;
					_current?.Dispose();
					_current = null;
					if (!_sources.MoveNext())
						return false;
					_current = _sources.Current();
					_map = _structure.Columns.Select(c => _current.GetOrdinal(c.Name)).ToArray();
				}
			}

			public override object GetValue(int i)
			{
				return _map[i] >= 0 ? _current.SafeGetValue(_map[i]) : null;
			}

			public override void Dispose()
			{
				_current?.Dispose();
				_sources.Dispose();
				base.Dispose();
			}
		}
	}
}
