using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.TableEditor
{
	/// <summary>
	/// One row of the checks grid: the constraint name and its definition.
	/// </summary>
	public class CheckInfoEditor : ConstraintInfoEditor
	{
		CheckInfo _source;
		string _definition;

		public CheckInfoEditor()
		{
		}

		public CheckInfoEditor(TableEditorViewModel editor, CheckInfo source)
		{
			TableEditor = editor;
			_source = source;
			_definition = source.Definition;
			SetOriginalName(source.ConstraintName);
		}

		public string Definition
		{
			get { return _definition; }
			set
			{
				_definition = value;
				NotifyChanged("Definition");
				if (TableEditor != null)
					TableEditor.Modify();
			}
		}

		public CheckInfo GenerateCheckFor(TableInfo table)
		{
			WantName();
			// A loaded check is cloned so the alter plan pairs it with the original by GroupId.
			var res = _source != null ? (CheckInfo)_source.CloneConstraint(table) : new CheckInfo(table);
			res.ConstraintName = Name;
			res.Definition = Definition;
			return res;
		}

		/// <summary>
		/// Checks are numbered by their position, e.g. CK_Orders_1, CK_Orders_2.
		/// </summary>
		protected override string GenerateName()
		{
			var index = TableEditor.Checks.IndexOf(this);
			return DbObjectNameTool.ConstraintName(DatabaseObjectType.Check, TableName,
				new[] { (index < 0 ? TableEditor.Checks.Count + 1 : index + 1).ToString() });
		}
	}
}
