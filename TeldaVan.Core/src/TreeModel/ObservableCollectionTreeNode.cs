/*
 * Mirrors an ObservableCollection of app objects as a tree node that shows a title with an item
 * count and children sorted by tree title. Collection changes are coalesced. The first
 * CollectionChanged event sets a flag and queues one refresh at application-idle priority on the
 * WPF dispatcher. Later events are ignored until that refresh rebuilds the children, raises a Text
 * change and clears the flag. Loading wraps each object in a plain TreeNodeBase and reapplies the
 * last search, and the count in Text follows that search.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace TeldaVan.Core.TreeModel
{
    public class ObservableCollectionTreeNode<T> : TreeNodeBase where T : AppObject
    {
        private TreeNodeBase _parent;
        private ObservableCollection<T> _collection;
        private string _newObjectCommand;
        private string _newObjectTitle;
        private string _image;
        private string _title;
        /// <summary>
        /// True from the first change until the queued refresh has run, so a burst of changes
        /// queues only one refresh.
        /// </summary>
        private bool _refreshRequired;

        public ObservableCollectionTreeNode(TreeManager mananager, TreeNodeBase parent, ObservableCollection<T> collection, string title, string image, string newObjectCommand = null, string newObjectTitle = null) : base(mananager)
        {
            _parent = parent;
            _collection = collection;
            _newObjectCommand = newObjectCommand;
            _newObjectTitle = newObjectTitle;
            _image = image;
            _title = title;
            LazyLoading = true;
            // The collection's event holds a reference to this node for as long as the handler
            // stays attached.
            _collection.CollectionChanged += _collection_CollectionChanged;
        }

        private void _collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_refreshRequired)
                return;
            _refreshRequired = true;
            // ApplicationIdle runs the refresh after pending higher-priority work; adding 50 items
            // raises 50 events, but only the first one queues HandleCollectionChanged.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(HandleCollectionChanged));
        }

        private void HandleCollectionChanged()
        {
            RefreshChildren();
            RaisePropertyChanged("Text");           
            // The flag is cleared after the rebuild and the Text notification, so a change event
            // arriving before this line is skipped and covered by this refresh.
            _refreshRequired = false;
        }

        public override void CreateMenu(IMenuBuilder mb)
        {
            base.CreateMenu(mb);
            if (_newObjectCommand != null)
            {
                mb.AddItem(_newObjectTitle, DoCreateNewObject, image: "/Images/addsmall.png");
            }
        }

        private async void DoCreateNewObject()
        {
            // The connection is switched only when the parent has an app object with a connection;
            // otherwise the command runs on the current connection.
            if (_parent.AppObject != null && _parent.AppObject.Connection != null)
                await DatabaseConnection.Switch(_parent.AppObject.Connection);
            MainWindowModel.Instance.NewObject(_newObjectCommand);
        }

        protected override void LoadChildren()
        {
            var res = new List<TreeNodeBase>();
            GetChildren(res);

            Children.Clear();
            Children.AddRange(res);
            
            // The last search text is reapplied so the rebuilt children are filtered the same way
            // as before.
            PerformFilter(_lastSearchText);
        }
        private void GetChildren(List<TreeNodeBase> res)
        {
            foreach (var appObj in _collection)
            {
                res.Add(new TreeNodeBase(Manager) { AppObject = appObj });
            }
            // The sort is case-insensitive and ordinal on GetTreeTitle, so "customers" comes
            // before "Orders".
            res.Sort((a, b) => String.Compare(a.AppObject.GetTreeTitle(Manager), b.AppObject.GetTreeTitle(Manager), StringComparison.OrdinalIgnoreCase));
        }

        public override object Icon
        {
            get
            {
                return _image;
            }
        }

        public override object Text
        {
            get
            {
                var testString = _lastSearchText;
                // With search text present, the count is the number of display names that the
                // quick search returns; for example "Tables (3)" when 3 of 40 match.
                if (!String.IsNullOrEmpty(testString))
                    return String.Format("{0} ({1})", _title, AppObject.QuickSearchTest(testString, _collection.Select(x => x.DisplayName)).Count);
                else
                    return String.Format("{0} ({1})", _title, _collection.Count);
            }
        }
        public override string TreeIdentifier
        {
            get
            {
                return _title;
            }
        }
        protected override void PerformFilterCore()
        {
            // Text is raised after filtering so the shown count follows the new search.
            DoPerformFilter(false, true);
            RaisePropertyChanged("Text");
        }
    }
}
