/*
 * Wraps a column layout project item for display in a list. A null item stands for the default
 * layout and shows as "Default"; otherwise the item's display name is shown.
 */
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.GridView
{
    public class ColumnLayoutListItem
    {
        ColumnLayoutProjectItem _item;

        public ColumnLayoutProjectItem Item
        {
            get { return _item; }
            set { _item = value; }
        }

        public ColumnLayoutListItem(ColumnLayoutProjectItem item)
        {
            _item = item;
        }

        public string Name
        {
            get
            {
                if (_item == null)
                    return "Default";
                return _item.DisplayName;
            }
        }      
    }
}
