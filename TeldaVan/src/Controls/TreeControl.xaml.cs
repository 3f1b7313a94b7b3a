/*
 * Publishes the selection of a tree view of nodes to a tool view model, to the global app-object
 * selection and to TreeSelectionChanged listeners. Messages marking the start and end of a tree
 * search switch this off, so filtering doesn't spread temporary selections. The selection is
 * cleared when a search starts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Messages;
using TeldaVan.Core.TreeModel;
using TeldaVan.Behaviours;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Controls
{
	/// <summary>
	/// Interaction logic for TreeControl.xaml
	/// </summary>
	public partial class TreeControl
	{
		public TreeControl()
		{
			InitializeComponent();
			Messenger.Default.Register<NotifyTreeSearchStart>(this, SearchStart);
			Messenger.Default.Register<NotifyTreeSearchEnd>(this, SearchEnd);
		}

		public event EventHandler TreeSelectionChanged;

		private void SearchEnd(NotifyTreeSearchEnd obj)
		{
			_searching = false;
		}

		private void SearchStart(NotifyTreeSearchStart obj)
		{
			_searching = true;
			treeView1.UnselectAll();
		}

		private bool _searching;

		private void tree_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_searching)
				return;
			var selected = new List<AppObject>();
			var seelctedNodes = new List<TreeNodeBase>();
			// Nodes without an AppObject are still counted as selected nodes, but add nothing to
			// the published object list.
			foreach (TreeNodeBase node in treeView1.SelectedItems)
			{
				if (node.AppObject != null)
					selected.Add(node.AppObject);
				seelctedNodes.Add(node);
			}

			// Only a single selected node is notified.
			if (seelctedNodes.Count == 1)
				seelctedNodes[0].NotifySelected();

			var tool = DataContext as TeldaVan.Core.ContentModels.ToolViewModel;
			if (tool != null)
				tool.ToolSelection = selected;
			GlobalAppObjectSelection.SetItems(selected);

			if (TreeSelectionChanged != null)
				TreeSelectionChanged(this, EventArgs.Empty);
		}

		private void tree_GotFocus(object sender, RoutedEventArgs e)
		{
			// Refocusing the tree republishes its current selection. Passing null is possible
			// because the handler never reads its event args.
			tree_SelectionChanged(sender, null);
		}

		public List<TreeNodeBase> SelectedNodes
		{
			get
			{
				// Builds a new list on each call, a snapshot of the current selection.
				var seelctedNodes = new List<TreeNodeBase>();
				foreach (TreeNodeBase node in treeView1.SelectedItems)
				{
					seelctedNodes.Add(node);
				}

				return seelctedNodes;
			}
		}
	}
}
