using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Relations
{
	/// <summary>
	/// A reference between two columns set by the user in the project, overriding the foreign
	/// keys read from the database. A null PkColumn means "no reference". The columns are stored
	/// in the project file as object keys and resolved against the current database structure.
	/// </summary>
	public class ArtificialReference
	{
		ColumnAppObject _fkColumn;
		ColumnAppObject _pkColumn;
		DatabaseInfo _fkStructure;
		DatabaseInfo _pkStructure;

		[XmlAttrib("fk")]
		public string FkColumnKey { get; set; }

		[XmlAttrib("pk")]
		public string PkColumnKey { get; set; }

		public ColumnAppObject FkColumn
		{
			get { return Resolve(FkColumnKey, ref _fkColumn, ref _fkStructure); }
			set
			{
				_fkColumn = value;
				_fkStructure = DatabaseConnection.CurrentStructure;
				FkColumnKey = value == null ? null : value.GetCoveringObjectKey();
			}
		}

		public ColumnAppObject PkColumn
		{
			get { return Resolve(PkColumnKey, ref _pkColumn, ref _pkStructure); }
			set
			{
				_pkColumn = value;
				_pkStructure = DatabaseConnection.CurrentStructure;
				PkColumnKey = value == null ? null : value.GetCoveringObjectKey();
			}
		}

		/// <summary>
		/// The column is looked up again whenever the current structure changes (another database
		/// or a new analysis); null when the key is empty or the column is not in the structure.
		/// </summary>
		static ColumnAppObject Resolve(string key, ref ColumnAppObject column, ref DatabaseInfo structure)
		{
			var current = DatabaseConnection.CurrentStructure;
			if (key != null && (column == null || structure != current))
			{
				column = AppObject.DeserializeFromObjectKey(key) as ColumnAppObject;
				structure = current;
			}
			return column;
		}
	}
}
