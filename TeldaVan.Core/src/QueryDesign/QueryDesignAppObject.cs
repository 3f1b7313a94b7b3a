/*
 * Wraps a query-designer project item as an application object. Both the "Design query" popup
 * action and the default action open the item in the main window with a new QueryDesignViewModel.
 * Reloading refreshes only the query-design project item lists. The covering key serializes the
 * item name under a "query" entry, and the object files under the "SQL" favorites group.
 */
#region Using Directives

using System.Windows;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Utility;

#endregion

namespace TeldaVan.Core.QueryDesign
{
    public class QueryDesignAppObject : FileAppObject
    {
        public QueryDesignAppObject(QueryDesignProjectItem item) : base(item)
        {
        }

        public QueryDesignProjectItem Item
        {
            get { return (QueryDesignProjectItem) _item; }
        }

        [PopupMenu("Design query", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/querydesign_small.png")]
        public void OpenDefinition()
        {
            // A fresh view model is passed on every call, so this object keeps no designer state
            // between openings.
            MainWindowModel.Instance.OpenContentProjectItem(Item, new QueryDesignViewModel());
        }


        public override void DefaultAction()
        {
            OpenDefinition();
        }

        public override string Image
        {
            get { return "/Images/querydesign_small.png"; }
        }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<QueryDesignProjectItem>();
        }

        public override string FavoriteDefaultGroupName { get { return "SQL"; } }

        public override string GetCoveringObjectKey()
        {
            // The key depends only on the item name, so two items with the same name produce the
            // same key.
            return PropertySerializer.Serialize("query", "name", Item.Name);
        }

        public override string ObjectType
        {
            get { return "Query Designer"; }
        }

    }
}
