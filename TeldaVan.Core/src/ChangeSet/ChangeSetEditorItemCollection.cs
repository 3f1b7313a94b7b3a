/*
 * Holds an observable list of editor item models, exposed as Conditions, for views to bind to. The
 * list is created once and cannot be replaced from outside.
 */
using System.Collections.ObjectModel;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common;
using DbShell.Driver.Common.ChangeSet;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetEditorItemCollection : ViewModelBase
    {
        public ObservableCollection<ChangeSetEditorItemModel> Conditions
        {
            get;
            private set;
        }

        public ChangeSetEditorItemCollection()
        {
            Conditions = new ObservableCollection<ChangeSetEditorItemModel>();
        }
    }
}
