using System.Collections.Generic;
using System.Windows.Input;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.TableEditor
{
	/// <summary>
	/// Stands in the foreign key detail pane while no foreign key is selected; adding a column there
	/// makes a new foreign key with that column and selects it.
	/// </summary>
	public class ForeignKeyPlaceholder : ViewModelBase
	{
		public TableEditorViewModel TableEditor { get; private set; }
		public ICommand AddFkColumnCommand { get; private set; }
		public List<ForeignKeyColumnEditor> Columns { get; private set; } = new List<ForeignKeyColumnEditor>();

		public ForeignKeyPlaceholder(TableEditorViewModel editor)
		{
			TableEditor = editor;
			AddFkColumnCommand = new RelayCommand(p => AddFkColumn());
		}

		void AddFkColumn()
		{
			var fk = new ForeignKeyInfoInfoEditor();
			TableEditor.ForeignKeys.Add(fk);
			fk.AddFkColumnCommand.Execute(null);
			TableEditor.SelectedFkItem = fk;
		}
	}
}
