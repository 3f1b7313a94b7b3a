// Stand-in for ICSharpCode.TreeView's SharpTreeNodeCollection: the children of a node, keeping each child's Parent.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ICSharpCode.TreeView
{
	public class SharpTreeNodeCollection : ObservableCollection<SharpTreeNode>
	{
		readonly SharpTreeNode _owner;

		internal SharpTreeNodeCollection(SharpTreeNode owner)
		{
			_owner = owner;
		}

		public void AddRange(IEnumerable<SharpTreeNode> nodes)
		{
			CheckReentrancy();
			foreach (SharpTreeNode node in nodes)
			{
				node.Parent = _owner;
				Items.Add(node);
			}
			OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		protected override void InsertItem(int index, SharpTreeNode item)
		{
			// A node that already has a parent is taken over here without any check, while the
			// library's collection throws for such a node.
			item.Parent = _owner;
			base.InsertItem(index, item);
		}

		protected override void SetItem(int index, SharpTreeNode item)
		{
			this[index].Parent = null;
			item.Parent = _owner;
			base.SetItem(index, item);
		}

		protected override void RemoveItem(int index)
		{
			this[index].Parent = null;
			base.RemoveItem(index);
		}

		protected override void ClearItems()
		{
			foreach (SharpTreeNode node in this)
				node.Parent = null;
			base.ClearItems();
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnCollectionChanged(e);
			_owner.OnChildrenChanged();
		}
	}
}
