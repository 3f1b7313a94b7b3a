/*
 * Builds the top node listing one ServerTreeNode per server project item, sorted by its Server
 * value. It rebuilds that list on each ConnectionListChanged message.
 */
using System;
using System.Collections.Generic;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using ICSharpCode.TreeView;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.TreeModel
{
	public class ConnectionRootTreeNode : TreeNodeBase
	{
		public ConnectionRootTreeNode(TreeManager manager) : base(manager)
		{
			LazyLoading = true;
			Messenger.Default.Register<ConnectionListChanged>(this, HandleConnectionListChanged);
		}

		/// <summary>
		/// Expanded nodes are captured before LoadChildren replaces the children, so they can be
		/// expanded again afterwards, and the last search text is then reapplied to the new nodes.
		/// </summary>
		void HandleConnectionListChanged(ConnectionListChanged obj)
		{
			var lst = GetExpandedNodes();
			LoadChildren();
			ExpandNodes(lst);
			PerformFilter(_lastSearchText);
		}

		protected override void LoadChildren()
		{
			var conns = new List<ServerTreeNode>();
			foreach (var svr in DatabaseProject.Instance.GetItems<ServerProjectItem>())
			{
				var sc = new ServerTreeNode(Manager, svr, this);
				conns.Add(sc);
			}
			Children.Clear();
			conns.Sort((a,b) => String.Compare(a.Server, b.Server));
			Children.AddRange(conns);
		}		
	}
}
