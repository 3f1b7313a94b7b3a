/*
 * Placeholder row for adding an index or key. Setting ObjectType to a kind creates an editor of
 * that kind, adds it to the table editor's IndexesKeys and selects it. Reading ObjectType gives
 * null, so the row stays blank.
 */
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.TableEditor
{
	public class IndexOrKeyPlaceholder : ViewModelBase
	{
		public TableEditorViewModel TableEditor { get; private set; }
		public IndexOrKeyPlaceholder(TableEditorViewModel editor)
		{
			TableEditor = editor;
		}

		public DatabaseObjectType? ObjectType
		{
			get
			{
				return null;
			}
			set
			{
                if (value != null)
                {
                    var item = new IndexOrKeyInfoEditor();
                    item.ObjectType = value.Value;

                    TableEditor.IndexesKeys.Add(item);
                    TableEditor.SelectedKeyItem = item;
                }
			}
		}
	}
}
