using System.Linq;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.TableEditor
{
	/// <summary>
	/// One column of an index or key: the table editor's column row, with descending and included
	/// flags.
	/// </summary>
	public class IndexOrKeyColumnEditor : ViewModelBase
	{
		internal ColumnInfoEditor _column;
		internal bool _desc;
		internal bool _include;

		public TableEditorViewModel TableEditor { get; set; }
		public IndexOrKeyInfoEditor KeyEditor { get; set; }

		public IndexOrKeyColumnEditor()
		{
		}

		public IndexOrKeyColumnEditor(TableEditorViewModel editor, ColumnReference info)
		{
			TableEditor = editor;
			_column = editor.Columns.FirstOrDefault(x => x.Name == info.RefColumnName);
			_desc = info.IsDescending;
			_include = info.IsIncluded;
		}

		public string Column
		{
			get { return _column?.Name; }
		}

		public bool IsIncluded
		{
			get { return _include; }
		}

		/// <summary>
		/// Shown in the key column list, e.g. "Name DESC" or "Note (included)".
		/// </summary>
		public string ColumnText
		{
			get
			{
				if (_include)
					return Column + " (included)";
				return _desc ? Column + " DESC" : Column;
			}
		}
	}
}
