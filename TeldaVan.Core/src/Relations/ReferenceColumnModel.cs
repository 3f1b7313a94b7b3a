using TeldaVan.Core.AppObjects;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Relations
{
	/// <summary>
	/// One step of a master-detail path, from a column of one table to a column of the next.
	/// Saved by the columns' object keys, which are resolved against the current structure.
	/// </summary>
	public class ReferenceColumnModel
	{
		ColumnAppObject _fromColumn, _toColumn;
		string _fromKey, _toKey;

		public ColumnAppObject FromColumn
		{
			get { return _fromColumn ?? (_fromColumn = AppObject.DeserializeFromObjectKey(_fromKey) as ColumnAppObject); }
			set { _fromColumn = value; _fromKey = value?.GetCoveringObjectKey(); }
		}

		public ColumnAppObject ToColumn
		{
			get { return _toColumn ?? (_toColumn = AppObject.DeserializeFromObjectKey(_toKey) as ColumnAppObject); }
			set { _toColumn = value; _toKey = value?.GetCoveringObjectKey(); }
		}

		[XmlElem]
		public string FromColumnKey
		{
			get { return _fromKey; }
			set { _fromKey = value; _fromColumn = null; }
		}

		[XmlElem]
		public string ToColumnKey
		{
			get { return _toKey; }
			set { _toKey = value; _toColumn = null; }
		}

		public override string ToString()
		{
			return _fromKey + "->" + _toKey;
		}
	}
}
