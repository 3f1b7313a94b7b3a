using TeldaVan.Core.Utility;

namespace TeldaVan.Core.TableEditor
{
	/// <summary>
	/// One column pair of a foreign key: the local column name and the referenced column name.
	/// </summary>
	public class ForeignKeyColumnEditor : ViewModelBase
	{
		string _column, _refColumn;

		public TableEditorViewModel TableEditor { get; set; }
		public ForeignKeyInfoInfoEditor FkInfoEditor { get; set; }

		public string Column
		{
			get { return _column; }
			set
			{
				_column = value;
				NotifyChanged("Column");
				Changed("ColumnsText");
				// The generated foreign key name is made from the local columns.
				if (FkInfoEditor != null)
					FkInfoEditor.WantName();
			}
		}

		public string RefColumn
		{
			get { return _refColumn; }
			set
			{
				_refColumn = value;
				NotifyChanged("RefColumn");
				Changed("RefColumnsText");
			}
		}

		void Changed(string fkProperty)
		{
			if (FkInfoEditor != null)
				FkInfoEditor.NotifyChanged(fkProperty);
			if (TableEditor != null)
				TableEditor.Modify();
		}
	}
}
