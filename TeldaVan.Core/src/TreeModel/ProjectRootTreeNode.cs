/*
 * Builds the project root node, whose children are a fixed set of thirteen category nodes, one
 * ProjectItemsTreeNode per project item type. Each category gets a label, an icon path, a string
 * key and a creation caption. The category nodes are created once in the constructor and kept in
 * fields, so LoadChildren only clears and re-adds those same instances in a fixed order. A
 * ConnectionListChanged message reruns LoadChildren, restores the expanded nodes and reapplies the
 * last search filter.
 */
using TeldaVan.Core.ChangeSet;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.LocalDb;
using TeldaVan.Core.Maps;
using TeldaVan.Core.Messages;
using TeldaVan.Core.ModelSync;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.QueryDesign;
using TeldaVan.Core.RelatedDataSync;
using TeldaVan.Core.SqlProfiler;
using TeldaVan.Core.Widgets.UserWidgets;
using ICSharpCode.TreeView;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.TreeModel
{
	public class ProjectRootTreeNode : TreeNodeBase
	{
		public ProjectRootTreeNode(TreeManager manager) : base(manager)
		{
			LazyLoading = true;
			Messenger.Default.Register<ConnectionListChanged>(this, HandleConnectionListChanged);
			// The last two arguments are a string key and a creation caption such as "New SQL
			// script"; Local storage, Maps and Model synchronization pass null for both.
			_scriptsNode = new ProjectItemsTreeNode<SqlScriptProjectItem>(Manager, "Scripts", "/Images/sqlsmall.png", "e5e488b4-2547-4340-84a6-5c7cd8c97427", "New SQL script");
			_queryDesignNode = new ProjectItemsTreeNode<QueryDesignProjectItem>(Manager, "Query designs", "/Images/querydesign_small.png", "c957300d-1d98-40a4-8bb9-f4957c390db1", "New query designer");
			_diagramsNode = new ProjectItemsTreeNode<DiagramProjectItem>(Manager, "Diagrams", "/Images/diagramsmall.png", "bb1a7d1b-b5bd-4926-8020-05474f6d9d9f", "New diagram");
			_jobsNode = new ProjectItemsTreeNode<JobProjectItem>(Manager, "Jobs", "/Images/designersmall.png", "2b021805-b089-4d23-bde9-4a667c0f3613", "New job");
			_localStoragesNode = new ProjectItemsTreeNode<CdlTableProjectItem>(Manager, "Local storage", "/Images/cdltablesmall.png", null, null);
			_localDbsNode = new ProjectItemsTreeNode<LocalDbProjectItem>(Manager, "Local DB", "/Images/localdb_small.png", "131985c3-1766-423f-9410-d45e7146c2f7", "New local DB");
			_widgetsNode = new ProjectItemsTreeNode<UserWidgetProjectItem>(Manager, "Widgets", "/Images/widget_small.png", "50ebd592-5c78-4dfb-96fd-d86ad9d48f1c", "New widget");
			_dbShellsNode = new ProjectItemsTreeNode<DbshProjectItem>(Manager, "DbShell", "/Images/jobsmall.png", "466dfdff-44fc-4f6e-84aa-ec3f4ef58c9e", "New DbShell");
			_mapsNode = new ProjectItemsTreeNode<MapProjectItem>(Manager, "Maps", "/Images/map_small.png", null, null);
			_modelSyncNode = new ProjectItemsTreeNode<ModelSyncProjectItem>(Manager, "Model synchronization", "/Images/compare_small.png", null, null);
			_changeSetNode = new ProjectItemsTreeNode<ChangeSetProjectItem>(Manager, "Change sets", "/Images/changeset_small.png", "30D41C28-D760-461A-A410-E5DB1B877E5B", "New change set");
			_sqlProfilerNode = new ProjectItemsTreeNode<SqlProfilerProjectItem>(Manager, "SQL Profiler", "/Images/profiler_small.png", "aab293a9-c72d-4bcd-9105-4a9863c1f151", "New SQL profiler");
			_relatedDataSyncNode = new ProjectItemsTreeNode<RelatedDataSyncProjectItem>(Manager, "Data synchronization", "/Images/datasync_small.png", "54ad8c09-c390-4f47-9b03-fb6d13c1cac7", "New data synchronization window");
		}

		void HandleConnectionListChanged(ConnectionListChanged obj)
		{
			// Expanded nodes are gathered before the reload and expanded again after it, so a
			// connection change does not collapse the project tree.
			var lst = GetExpandedNodes();
			LoadChildren();
			ExpandNodes(lst);
			PerformFilter(_lastSearchText);
		}

		protected override void LoadChildren()
		{
			
			// Clearing first means repeated loads do not duplicate the categories, and because the
			// same node objects are re-added, each category keeps its own state across a reload.
			Children.Clear();
			
			Children.Add(_scriptsNode);
			Children.Add(_queryDesignNode);
			Children.Add(_diagramsNode);
			Children.Add(_jobsNode);
			Children.Add(_localStoragesNode);
			Children.Add(_localDbsNode);
			Children.Add(_widgetsNode);
			Children.Add(_dbShellsNode);
			Children.Add(_mapsNode);
			Children.Add(_modelSyncNode);
			Children.Add(_changeSetNode);
			Children.Add(_sqlProfilerNode);
			Children.Add(_relatedDataSyncNode);
		}
		/// <summary>
		/// These fields hold the category nodes for the root node's whole lifetime; the order of
		/// the Add calls in LoadChildren, not the order declared here, sets the display order.
		/// </summary>
		ProjectItemsTreeNode<SqlScriptProjectItem> _scriptsNode;
 		ProjectItemsTreeNode<QueryDesignProjectItem> _queryDesignNode;
 		ProjectItemsTreeNode<DiagramProjectItem> _diagramsNode;
 		ProjectItemsTreeNode<JobProjectItem> _jobsNode;
		ProjectItemsTreeNode<CdlTableProjectItem> _localStoragesNode;
		ProjectItemsTreeNode<LocalDbProjectItem> _localDbsNode;
		ProjectItemsTreeNode<UserWidgetProjectItem> _widgetsNode;
		ProjectItemsTreeNode<DbshProjectItem> _dbShellsNode;
		ProjectItemsTreeNode<MapProjectItem> _mapsNode;
		ProjectItemsTreeNode<ModelSyncProjectItem> _modelSyncNode;
		ProjectItemsTreeNode<ChangeSetProjectItem> _changeSetNode;
		ProjectItemsTreeNode<SqlProfilerProjectItem> _sqlProfilerNode;
		ProjectItemsTreeNode<RelatedDataSyncProjectItem> _relatedDataSyncNode; 
	}
}
