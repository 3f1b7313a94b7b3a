/*
 * Shows one TreeCollection as a lazily loaded tree node, with its label and icon, its child app
 * objects and an optional new-object menu entry. The constructor marks the node as loading when
 * the collection's analysis phase has not been loaded yet. LoadChildren later wraps each object
 * from the collection's GetChildren delegate in a plain TreeNodeBase and copies the parent's
 * connection onto it. Text calls GetChildren again to count the items, so the delegate runs on
 * every read of Text.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.AbstractDb;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.TreeModel
{
    public class CollectionTreeNode : TreeNodeBase
    {
        private TreeNodeBase _parent;
        private TreeCollection _collection;

        public CollectionTreeNode(TreeManager manager, TreeNodeBase parent, TreeCollection collection) : base(manager)
        {
            _parent = parent;
            _collection = collection;

            // The phase check is a bitwise AND: with loaded phases A|B and Phase C the result is
            // None, so the node shows as loading. IsLoading is set only when GetLoadedPhases is
            // supplied and otherwise keeps the base default.
            LazyLoading = true;
            if (collection.GetLoadedPhases != null)
                IsLoading = ((collection.GetLoadedPhases() & collection.Phase) == DatabaseAnalysePhase.None);
        }

        public override string TreeIdentifier
        {
            get
            {
                return _collection.Text;
            }
        }

        public override void CreateMenu(IMenuBuilder mb)
        {
            base.CreateMenu(mb);
            if (_collection.ContextMenuHolder != null)
            {
                mb.AddObject(_collection.ContextMenuHolder);
            }
            if (_collection.NewObjectCommand != null)
            {
                mb.AddItem(_collection.NewObjectTitle, DoCreateNewObject, image:"/Images/addsmall.png");
            }
        }

        private async void DoCreateNewObject()
        {
            // The connection switch is awaited, so NewObject runs only after the parent's database
            // connection is active.
            await DatabaseConnection.Switch(_parent.AppObject.Connection);
            MainWindowModel.Instance.NewObject(_collection.NewObjectCommand);
        }


        protected override void LoadChildren()
        {
            // The new children go into a separate list first and then replace the old ones in a
            // single clear and AddRange.
            var res = new List<TreeNodeBase>();
            GetChildren(res);

            Children.Clear();
            Children.AddRange(res);
        }
        private void GetChildren(List<TreeNodeBase> res)
        {
            foreach (AppObject appObj in _collection.GetChildren())
            {
                // Each child object takes the parent's connection; with a null parent the object
                // keeps whatever connection it already had.
                if (_parent != null)
                    appObj.Connection = _parent.AppObject.Connection;
                res.Add(new TreeNodeBase(Manager) { AppObject = appObj });
            }
        }

        public override object Icon
        {
            get { return _collection.Image; }
        }

        public override object Text
        {
            // The count comes from enumerating a fresh GetChildren() result, giving text such as
            // "Tables (12)".
            get { return String.Format("{0} ({1})", _collection.Text, _collection.GetChildren().Cast<object>().Count()); }
        }

        public TreeCollection TreeCollection
        {
            get
            {
                return _collection;
            }
        }

    }
}
