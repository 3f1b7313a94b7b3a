using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.TableEditor
{
	/// <summary>
	/// Base of the key, index, foreign key and check editors: the back-link to the table editor and
	/// the constraint name, generated from the table and columns until a name is given or loaded.
	/// </summary>
	public abstract class ConstraintInfoEditor : ViewModelBase
	{
		TableEditorViewModel _tableEditor;
		protected string _name;
		bool _isNameGiven;

		public TableEditorViewModel TableEditor
		{
			get { return _tableEditor; }
			set
			{
				_tableEditor = value;
				AfterSetTableEditor();
				WantName();
			}
		}

		protected virtual void AfterSetTableEditor()
		{
		}

		public NameWithSchema TableName
		{
			get { return TableEditor?.TableName; }
		}

		public string Name
		{
			get { return _name; }
			set
			{
				_name = value;
				// Clearing the name hands it back to the generator.
				_isNameGiven = !string.IsNullOrEmpty(value);
				WantName();
				NotifyChanged("Name");
				if (TableEditor != null)
					TableEditor.Modify();
			}
		}

		/// <summary>
		/// The name of a loaded constraint is kept as it is, even when its columns change later.
		/// </summary>
		protected void SetOriginalName(string name)
		{
			_name = name;
			_isNameGiven = true;
			NotifyChanged("Name");
		}

		/// <summary>
		/// Regenerates the name unless the user or the database gave one.
		/// </summary>
		public void WantName()
		{
			if (_isNameGiven || TableEditor == null)
				return;
			var name = GenerateName();
			if (name == _name)
				return;
			_name = name;
			NotifyChanged("Name");
		}

		protected abstract string GenerateName();

		/// <summary>
		/// Builds constraint names like PK_Orders, IX_Orders_CustomerId or FK_Orders_CustomerId.
		/// </summary>
		protected static class DbObjectNameTool
		{
			public static string ConstraintName(DatabaseObjectType type, NameWithSchema table, IEnumerable<string> columns)
			{
				string prefix;
				switch (type)
				{
					case DatabaseObjectType.Pk: prefix = "PK"; break;
					case DatabaseObjectType.Unique: prefix = "UQ"; break;
					case DatabaseObjectType.Index: prefix = "IX"; break;
					case DatabaseObjectType.ForeignKey: prefix = "FK"; break;
					default: prefix = "CK"; break;
				}
				var res = prefix + "_" + (table?.Name ?? "table");
				// A table has one primary key, so its name needs no columns.
				if (type != DatabaseObjectType.Pk)
				{
					foreach (var col in columns.Where(x => !string.IsNullOrEmpty(x)))
						res += "_" + col;
				}
				return res;
			}

			public static string FkName(NameWithSchema table, IEnumerable<string> columns)
			{
				return ConstraintName(DatabaseObjectType.ForeignKey, table, columns);
			}
		}
	}
}
