// Stand-in for ICSharpCode.TreeView's SharpTreeNode: a tree node with children, lazy loading, expansion and filtering state.
using System;
using System.ComponentModel;
using System.Windows;

namespace ICSharpCode.TreeView
{
	public class SharpTreeNode : INotifyPropertyChanged
	{
		SharpTreeNodeCollection _children;
		bool _isExpanded;
		bool _isHidden;
		bool _lazyLoading;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raised on a node when something below it changed in a way that alters the flat list of
		/// shown rows; views listen on their root.
		/// </summary>
		internal event Action TreeChanged;

		public SharpTreeNode Parent { get; internal set; }

		public SharpTreeNodeCollection Children
		{
			get
			{
				if (_children == null)
					_children = new SharpTreeNodeCollection(this);
				return _children;
			}
		}

		public virtual object Text
		{
			get { return null; }
		}

		public virtual object Icon
		{
			get { return null; }
		}

		/// <summary>
		/// While set, the node shows an expander and LoadChildren runs once on the next expand.
		/// </summary>
		public bool LazyLoading
		{
			get { return _lazyLoading; }
			set
			{
				_lazyLoading = value;
				RaisePropertyChanged("LazyLoading");
				RaisePropertyChanged("ShowExpander");
			}
		}

		public bool ShowExpander
		{
			get { return _lazyLoading || (_children != null && _children.Count > 0); }
		}

		public bool IsExpanded
		{
			get { return _isExpanded; }
			set
			{
				if (_isExpanded == value)
					return;
				_isExpanded = value;
				if (value)
				{
					if (_lazyLoading)
					{
						_lazyLoading = false;
						LoadChildren();
						RaisePropertyChanged("ShowExpander");
					}
					OnExpanding();
				}
				else
				{
					OnCollapsing();
				}
				RaisePropertyChanged("IsExpanded");
				NotifyTreeChanged(false);
			}
		}

		public bool IsHidden
		{
			get { return _isHidden; }
			set
			{
				if (_isHidden == value)
					return;
				_isHidden = value;
				RaisePropertyChanged("IsHidden");
				NotifyTreeChanged(false);
			}
		}

		/// <summary>
		/// Depth below the top node (the top node is level 0).
		/// </summary>
		internal int Level
		{
			get { return Parent == null ? 0 : Parent.Level + 1; }
		}

		protected virtual void LoadChildren()
		{
			throw new NotSupportedException(GetType().Name + " sets LazyLoading but does not override LoadChildren");
		}

		/// <summary>Hook called after the node is expanded.</summary>
		protected virtual void OnExpanding()
		{
		}

		/// <summary>Hook called after the node is collapsed.</summary>
		protected virtual void OnCollapsing()
		{
		}

		/// <summary>Called by the view when the node is double-clicked; nodes that have an action override it.</summary>
		public virtual void ActivateItem(RoutedEventArgs e)
		{
		}

		public void RaisePropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		bool IsOpen
		{
			get { return _isExpanded || Parent == null; }
		}

		internal void OnChildrenChanged()
		{
			RaisePropertyChanged("ShowExpander");
			NotifyTreeChanged(true);
		}

		/// <summary>
		/// Tells the views above, unless a collapsed ancestor hides the change anyway.
		/// </summary>
		void NotifyTreeChanged(bool childrenChanged)
		{
			if (childrenChanged && !IsOpen)
				return;
			for (SharpTreeNode n = this; n != null; n = n.Parent)
			{
				if (n.TreeChanged != null)
					n.TreeChanged();
				if (n.Parent != null && !n.Parent.IsOpen)
					return;
			}
		}
	}
}
