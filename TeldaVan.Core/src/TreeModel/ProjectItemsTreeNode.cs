/*
 * Lists the project items of type TItem from DatabaseProject as app objects, sorted by tree title
 * under a title with a count. The node registers for ReloadProjectItems<TItem> messages. The first
 * message queues one reload at application-idle priority, which rebuilds _collection from the
 * project's items, refreshes the children and raises Text. Later messages are dropped until that
 * reload finishes. _collection starts empty and is filled only through DoReload, so the children
 * and the count stay empty until a reload message arrives.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace TeldaVan.Core.TreeModel
{
    public class ProjectItemsTreeNode<TItem> : TreeNodeBase where TItem : ProjectItemBase
    {
        private string _title;
        private string _image;
        private bool _refreshRequired;
        private string _newObjectCommand;
        private string _newObjectTitle;

        /// <summary>
        /// Cache of app objects built by ReloadItems; LoadChildren and Text read it without going
        /// back to the project.
        /// </summary>
        List<AppObject> _collection = new List<AppObject>();

        public ProjectItemsTreeNode(TreeManager manager, string title, string image, string newObjectCommand = null, string newObjectTitle = null) : base(manager)
        {
            _title = title;
            _image = image;
            // Only ReloadProjectItems messages carrying this node's TItem reach HandleReload.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<ReloadProjectItems<TItem>>(this, HandleReload);
            LazyLoading = true;
            _newObjectCommand = newObjectCommand;
            _newObjectTitle = newObjectTitle;
        }

        void HandleReload(ReloadProjectItems<TItem> obj)
        {
            // Further reload messages are ignored while a reload is already queued.
            if (_refreshRequired)
                return;
            _refreshRequired = true;
            // ApplicationIdle lets a burst of reload messages end in one rebuild once the
            // dispatcher is idle.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(DoReload));
        }

        void DoReload()
        {
            // ReloadItems must run before RefreshChildren, because the children are built from
            // _collection.
            ReloadItems();
            RefreshChildren();
            RaisePropertyChanged("Text");
            _refreshRequired = false;
        }

        private void ReloadItems()
        {
            _collection.Clear();
            foreach (var dbItem in DatabaseProject.Instance.Items.Values.OfType<TItem>())
            {
                var obj = dbItem.CreateAppObject();
                // Items whose CreateAppObject returns null are skipped, so they neither appear as
                // children nor add to the count.
                if (obj == null)
                    continue;
                _collection.Add(obj);
            }
        }

        protected override void LoadChildren()
        {
            var res = new List<TreeNodeBase>();
            GetChildren(res);

            Children.Clear();
            Children.AddRange(res);

            // The last search text is reapplied to the rebuilt children.
            PerformFilter(_lastSearchText);
        }

        private void GetChildren(List<TreeNodeBase> res)
        {
            res.AddRange(_collection.Select(appobj => new TreeNodeBase(Manager) { AppObject = appobj }));
            // The sort is case-insensitive and ordinal on each object's tree title.
            res.Sort((a, b) => String.Compare(a.AppObject.GetTreeTitle(Manager), b.AppObject.GetTreeTitle(Manager), StringComparison.OrdinalIgnoreCase));
        }

        public override object Text
        {
            get
            {
                var testString = _lastSearchText;
                // With search text present, the count is the number of display names the quick
                // search returns; otherwise it is the full number of cached objects.
                if (!String.IsNullOrEmpty(testString))
                    return String.Format("{0} ({1})", _title, AppObject.QuickSearchTest(testString, _collection.Select(x => x.DisplayName)).Count);
                else
                    return String.Format("{0} ({1})", _title, _collection.Count);
            }
        }

        public override void CreateMenu(IMenuBuilder mb)
        {
            base.CreateMenu(mb);
            if (_newObjectCommand != null)
            {
                mb.AddItem(_newObjectTitle, DoCreateNewObject, image: "/Images/addsmall.png");
            }
        }

        /// <summary>
        /// The new-object command runs directly, without switching the database connection.
        /// </summary>
        private void DoCreateNewObject()
        {
            MainWindow.MainWindowModel.Instance.NewObject(_newObjectCommand);
        }
        protected override void PerformFilterCore()
        {
            // Text is raised after filtering so the count follows the search.
            DoPerformFilter(false, true);
            RaisePropertyChanged("Text");
        }

        public override object Icon
        {
            get
            {
                return _image;
            }
        }
    }
}
