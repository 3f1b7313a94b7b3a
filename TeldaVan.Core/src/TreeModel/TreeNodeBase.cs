/*
 * Base view model for nodes of the object tree, built on SharpTreeNode. An AppObject supplies a
 * node's icon, caption, identifier, default action and nested collection nodes. The base class
 * falls back to SharpTreeNode's own values when there is none. Expanded state survives reloads as
 * slash-separated identifier paths, collected before LoadChildren and reapplied after. Filtering
 * stores the last search text and runs bottom-up, so a node can stay visible because of a matching
 * child. Checking a node copies the check state to all selected nodes of the same manager, guarded
 * by a static flag against re-entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Messages;
using ICSharpCode.TreeView;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.TreeModel
{
	public class TreeNodeBase : SharpTreeNode, IExplicitMenuContainer
    {
        public readonly TreeManager Manager;
        AppObject _appObject;
        bool _isBold = false;
        bool _isLoading;
        bool _isError;
        bool _isNodeChecked;
        protected string _lastSearchText;
        /// <summary>
        /// Static, so one batch check in progress suppresses propagation from every node, not just
        /// the one being set.
        /// </summary>
        static bool _isBatchChecking = false;
        /// <summary>
        /// Collection nodes keyed by their TreeIdentifier, used to refresh collections selectively
        /// by analysis phase.
        /// </summary>
        protected Dictionary<string, CollectionTreeNode> _childNodesCollection = new Dictionary<string, CollectionTreeNode>();
        
        public TreeNodeBase(TreeManager manager)
        {
            Manager = manager;
        }

        public AppObject AppObject
        {
            get { return _appObject; }
            set
            {
                _appObject = value;
                RaisePropertyChanged("Icon");
                RaisePropertyChanged("Text");
                OnAppObjectChanged();
            }
        }

        /// <summary>
        /// Rebuilds the collection child nodes whenever a non-null AppObject is assigned.
        /// </summary>
        protected virtual void OnAppObjectChanged()
        {
            if (_appObject != null)
            {
                CreateChildrenCollections(DatabaseAnalysePhase.Default);
            }
        }

        /// <summary>
        /// The Default phase rebuilds the collection nodes from scratch. Children are replaced only
        /// when the AppObject reports at least one nested collection. Any other phase refreshes the
        /// existing collection nodes instead.
        /// </summary>
        protected void CreateChildrenCollections(
            DatabaseAnalysePhase currentPhase = DatabaseAnalysePhase.Default)
        {
            if (currentPhase == DatabaseAnalysePhase.Default)
            {
                _childNodesCollection.Clear();
                List<TreeCollection> children = new List<TreeCollection>();
                _appObject.GetNestedCollections(children);
                if (children.Any())
                {
                    Children.Clear();
                    foreach (var child in children)
                    {
                        var chNode = new CollectionTreeNode(Manager, this, child);
                        _childNodesCollection[chNode.TreeIdentifier] = chNode;
                        Children.Add(chNode);
                    }
                }
            }
            else
            {
                foreach (var col in _childNodesCollection.Values)
                {
                    // Phases are bit flags. A collection without a GetLoadedPhases delegate is
                    // treated as fully loaded, so it is never marked loading.
                    var loadedphases = DatabaseAnalysePhase.Full;
                    if (col.TreeCollection.GetLoadedPhases != null)
                        loadedphases = col.TreeCollection.GetLoadedPhases();
                    // For example, a collection whose Phase shares no bits with the loaded phases
                    // shows as loading. It is refreshed only if its Phase overlaps currentPhase.
                    col.IsLoading = (col.TreeCollection.Phase & loadedphases) == DatabaseAnalysePhase.None;
                    if ((col.TreeCollection.Phase & currentPhase) != DatabaseAnalysePhase.None)
                    {
                        col.RefreshChildren();
                        col.RaisePropertyChanged("Text");
                    }
                }
            }
        }

        public bool IsBold
        {
            get { return _isBold; }
            set 
            { 
                // Raises the change notification only on a real change. IsLoading and IsError
                // below notify on every set.
                if (_isBold == value) return;
                _isBold = value;
                RaisePropertyChanged("IsBold");
            }
        }

        public override object Icon
        {
            get
            {
                if (AppObject != null)
                    return AppObject.Image;
                else
                    return base.Icon;
            }
        }

        public override object Text
        {
            get
            {
                if (AppObject != null)
                    return AppObject.GetTreeTitle(Manager);
                else
                    return base.Text;
            }
        }

        public virtual void CreateMenu(IMenuBuilder mb)
        {
            mb.AddObject(this, forceImplicitContainer:true);
            if (AppObject != null)
                mb.AddObject(AppObject);
        }

        public virtual string RectangleColor { get { return null; } }
        public bool RectangleColorVisible { get { return RectangleColor != null; } }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                RaisePropertyChanged("IsLoading");
            }
        }

        public bool IsError
        {
            get { return _isError; }
            set
            {
                _isError = value;
                RaisePropertyChanged("IsError");
            }
        }

        /// <summary>
        /// Activation runs the default action only in FullTree and ViewCollection modes. Other
        /// modes leave the event unhandled.
        /// </summary>
        public override void ActivateItem(RoutedEventArgs e)
        {
            if (Manager.Mode != TreeMode.FullTree &&
                Manager.Mode != TreeMode.ViewCollection)
                return;
            if (AppObject != null)
            {
                AppObject.DefaultAction();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Any subclass overriding LoadChildren gets its expansion state preserved through this
        /// method.
        /// </summary>
        public virtual void RefreshChildren()
        {
            var expanded = GetExpandedNodes();

            LoadChildren();

            ExpandNodes(expanded, "");
        }

        protected void RefreshAllCollections()
        {
            foreach (var col in Children)
            {
                var colname = col as CollectionTreeNode;
                if (colname != null)
                {
                    colname.RefreshChildren();
                }
            }
        }


        protected List<string> GetExpandedNodes()
        {
            List<string> res = new List<string>();
            GetExpandedNodes(res, "");
            return res;
        }

        /// <summary>
        /// A path is built from TreeIdentifier values, for example "/srv/db1" for child "db1" under
        /// root "srv". Every child must be a TreeNodeBase, since foreach casts each one.
        /// </summary>
        protected void GetExpandedNodes(List<string> res, string basePath)
        {
            string path = basePath + "/" + TreeIdentifier;
            if (IsExpanded)
                res.Add(path);
            foreach (TreeNodeBase node in Children)
            {
                node.GetExpandedNodes(res, path);
            }
        }

        /// <summary>
        /// Only expands nodes and never collapses them. A node whose identifier changed since
        /// capture is not matched.
        /// </summary>
        protected void ExpandNodes(List<string> res, string basePath = "")
        {
            string path = basePath + "/" + TreeIdentifier;
            if (res.Contains(path))
                IsExpanded = true;
            foreach (TreeNodeBase node in Children)
            {
                node.ExpandNodes(res, path);
            }
        }

        /// <summary>
        /// Falls back to the caption text, or "null" when there is none, so nodes without an
        /// AppObject can still be matched by path.
        /// </summary>
        public virtual string TreeIdentifier
        {
            get
            {
                if (AppObject != null)
                    return AppObject.TreeIdentifier;
                return (Text ?? "null").ToString();
            }
        }

        /// <summary>
        /// Passes the notification up through every TreeNodeBase ancestor to the root, so overrides
        /// can react to a descendant being selected.
        /// </summary>
        public virtual void NotifySelected()
        {
            if (Parent is TreeNodeBase)
                ((TreeNodeBase)Parent).NotifySelected();
        }


        public void PerformFilter(string searchText)
        {
            _lastSearchText = searchText;
            PerformFilterCore();
        }

        protected virtual void PerformFilterCore()
        {
            DoPerformFilter();
        }

        /// <summary>
        /// An empty search clears filtering through the whole subtree and unhides this node.
        /// </summary>
        protected void DoPerformFilter(bool forceVisible = false, bool testNotExpandedChildren = false)
        {
            if (String.IsNullOrEmpty(_lastSearchText))
            {
                foreach (TreeNodeBase node in Children)
                {
                    node.PerformFilter(null);
                }
                IsHidden = false;
                RaisePropertyChanged("Text");
                return;
            }

            // first perform on children

            foreach (TreeNodeBase node in Children)
			{
                node.PerformFilter(_lastSearchText);
			}

            bool isVisible = forceVisible;

            bool hasVisibleChild = Children.Any(x => !x.IsHidden);
            // A visible child counts only when the node is expanded or testNotExpandedChildren is
            // set. With default arguments, a collapsed node whose child matches but which does not
            // match itself is hidden.
            bool needDisplayChild = (testNotExpandedChildren || IsExpanded) && hasVisibleChild;

            // When there is no AppObject, the search text is tested against the node's caption
            // instead.
            bool textreject = AppObject?.QuickSearchTest(_lastSearchText, false) ?? AppObject.QuickSearchTest(_lastSearchText, ObjectExtension.SafeToString(Text));
            if (needDisplayChild)
                isVisible = true;
            if (textreject)
                isVisible = true;

            IsHidden = !isVisible;
            RaisePropertyChanged("Text");
        }

		public virtual bool CheckBoxVisible
		{
			get { return false; }
		}

		public bool IsNodeChecked 
		{ 
			get { return _isNodeChecked; }
			// The setter first updates this node, then asks the messenger for the selected nodes
			// of this manager and sets each differing one to the same value. Those nested sets
			// skip propagation because the flag is raised.
			set 
			{ 
				_isNodeChecked = value;
				RaisePropertyChanged("IsNodeChecked");
				OnIsNodeCheckedChanged();

				if (_isBatchChecking)
					return;

				try
				{
					_isBatchChecking = true;
					var msg = new GetSelectedTreeNodes() { Manager = Manager };
					Messenger.Default.Send(msg);
					
					foreach (var node in msg.Nodes)
						if (node != this)
							if (node.IsNodeChecked != value)
								node.IsNodeChecked = value;                    
				}
				finally
				{
					// Reset in finally so a failure while propagating does not leave checking
					// disabled for all nodes.
					_isBatchChecking = false;
				}
			}
		}

		public virtual void OnIsNodeCheckedChanged()
		{
		}

        /// <summary>
        /// True for nodes at least two levels deep in a view-collection tree. Their negative right
        /// margin of 1000 stretches the row grid.
        /// </summary>
        public bool ExtendNodeGrid { get { return Manager.Mode == TreeMode.ViewCollection && Parent != null && Parent.Parent != null; } }
        public Thickness NodeMargin { get { return ExtendNodeGrid ? new Thickness(0,0,-1000,0) : new Thickness(0); } }

        /// <summary>
        /// Walks up TreeNodeBase parents until an override answers, returning null at the root.
        /// </summary>
        public virtual DatabaseProjectItem GetRelatedDatabase()
        {
            if (Parent is TreeNodeBase)
                return ((TreeNodeBase)Parent).GetRelatedDatabase();
            return null;
        }

        public virtual bool IsDatabaseStructureLoaded
        {
            get
            {
                return false;
            }
        }

        public virtual bool ShowTreePopupButton
        {
            get
            {
                return false;
            }
        }

    }
}
