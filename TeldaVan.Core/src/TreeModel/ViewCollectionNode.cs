/*
 * Presents an observable sorted list of app objects as a flat tree, one plain TreeNodeBase per
 * object, under its own TreeManager in ViewCollection mode. A collection change schedules one
 * rebuild on the dispatcher at Input priority, and changes arriving before that rebuild runs are
 * merged into it. The rebuild is bracketed by two sends of the same DetachOrAttachListView message
 * for the owning list model.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Threading;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ListModels;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Utility;
using ICSharpCode.TreeView;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.TreeModel
{
	public class ViewCollectionNode<T> : TreeNodeBase where T:AppObject
	{
		ObservableSortedList<T> _collection;
        bool _refreshRequired = false;
        ListToolViewModelBase<T> _listModel;

        public ViewCollectionNode(ObservableSortedList<T> collection, ListToolViewModelBase<T> listModel)
			: base(new TreeManager() { Mode = TreeMode.ViewCollection })
		{
			_collection = collection;
			_listModel = listModel;
			LazyLoading = false;
			_collection.CollectionChanged += _collection_CollectionChanged;
		}

		/// <summary>
		/// The flag makes a burst of changes queue only one rebuild. It is cleared only after
		/// RefreshChildren finishes, so changes raised during the rebuild do not queue another.
		/// </summary>
		void _collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
            if (_refreshRequired)
                return;
            _refreshRequired = true;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(HandleCollectionChanged));
		}

        void HandleCollectionChanged()
        {
            RefreshChildren();
            _refreshRequired = false;
        }

		/// <summary>
		/// The second send is in finally, so it happens even if building the children fails.
		/// </summary>
		protected override void LoadChildren()
		{
            var msg = new DetachOrAttachListView() { Model = _listModel };
            Messenger.Default.Send(msg);
            try
            {
                var children = new List<TreeNodeBase>();
                GetChildren(children);
                Children.Clear();
                Children.AddRange(children);
            }
            finally
            {
                Messenger.Default.Send(msg);
            }

		}

		/// <summary>
		/// Nodes are created in the collection's current order, each with the object as its
		/// AppObject.
		/// </summary>
		void GetChildren(List<TreeNodeBase> res)
		{
			foreach (var obj in _collection)
			{
				res.Add(new TreeNodeBase(Manager) { AppObject = obj });
			}
		}
	}
}
