/*
 * Code-behind for the ribbon: it fills several ribbon parts at run time from model state and keeps
 * the selected tab in step with the contextual tab groups. A change to the global selection
 * rebuilds the selected-object group, a ReloadFavorites message rebuilds the favorites tab, and an
 * UpdateRibbonTab message queues SwitchToContextualTab followed by FixTab on the dispatcher. The
 * drop-downs for regions, checked regions, workspaces and subqueries are rebuilt each time they
 * open, so they read the current SQL or query design view rather than a stored list. The backstage
 * handlers create a project file or add a server connection to the current database project.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.AppObjects;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Utility;
using Fluent;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.QueryDesign;
using System.Windows.Threading;
using TeldaVan.Core.ListModels;
using TeldaVan.Core.ProjectItems;
using Button = Fluent.Button;
using CheckBox = Fluent.CheckBox;

namespace TeldaVan.MainWin
{
    /// <summary>
    /// Interaction logic for RibbonMenu.xaml
    /// </summary>
    public partial class RibbonMenu : UserControl
    {
        /// <summary>
        /// Ungrouped tab that was selected before SwitchToContextualTab moved to a contextual tab;
        /// FixTab goes back to it when that contextual group is hidden, then clears it.
        /// </summary>
        RibbonTabItem _lastUngroupedTab;

        public RibbonMenu()
        {
            InitializeComponent();

            // The selection event is static, so every RibbonMenu instance rebuilds its own
            // selected-object group when the global selection changes.
            GlobalAppObjectSelection.SelectionChanged += GlobalAppObjectSelection_SelectionChanged;
            Messenger.Default.Register<ReloadFavorites>(this, (o) => HandleReloadFavorites(o));
            Messenger.Default.Register<UpdateRibbonTab>(this, (o) => HandleUpdateRibbonTab(o));
        }

        void HandleUpdateRibbonTab(UpdateRibbonTab obj)
        {
            // Queued on the dispatcher rather than run inline, so the tab switch happens after the
            // sender's current work on the UI thread has finished, and a message sent from another
            // thread still ends up on the UI thread.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(DoHandleUpdateRibbonTab));
        }

        void DoHandleUpdateRibbonTab()
        {
            // Order matters: SwitchToContextualTab may remember the current ungrouped tab and move
            // to a visible contextual tab, and FixTab then leaves a contextual tab whose group has
            // become hidden.
            SwitchToContextualTab();
            FixTab();
        }

        void HandleReloadFavorites(ReloadFavorites obj)
        {
            // Groups are cleared and rebuilt from scratch, one group box per favorite group and
            // one button per item, so a reload shows both additions and removals.
            rbFavorites.Groups.Clear();
            foreach (FavoriteGroup favoriteGroup in MainWindowModel.Instance.FavoritesViewModel.FavoriteGroups)
            {
                RibbonGroupBox rbSort = new RibbonGroupBox();
                rbSort.Header = favoriteGroup.DisplayName;
                rbFavorites.Groups.Add(rbSort);
                foreach (FavoriteItemViewModel srcItem in favoriteGroup.Items)
                {
                    Button button = new Button();
                    button.Header = srcItem.DisplayName;
                    button.Icon = srcItem.Image;
                    // The enabled state is read only once here and does not follow later changes
                    // until the next ReloadFavorites.
                    button.IsEnabled = srcItem.ClickEnabled();
                    button.SizeDefinition = "Middle,Small";
                    // The lambda captures srcItem, which as a foreach variable is a fresh variable
                    // on each pass, so each button calls its own item.
                    button.Click += (s, e) => srcItem.Click();
                    rbSort.Items.Add(button);
                }
            }

        }

        void GlobalAppObjectSelection_SelectionChanged()
        {
            // Old entries are cleared first, MenuBuilder collects every selected object, and
            // GetRibbonItems then appends the built entries to the group.
            rbSelectedObject.Items.Clear();
            MenuBuilder menu = new MenuBuilder();
            foreach (AppObject appObject in GlobalAppObjectSelection.Items)
            {
                menu.AddObject(appObject, false);
            }
            rbSelectedObject.Header = GlobalAppObjectSelection.SelectonDisplayText;
            menu.GetRibbonItems(rbSelectedObject.Items);
        }

        private void btnCreateProject_Click(object sender, RoutedEventArgs e)
        {
            // The path chosen in the backstage is used to create the project and is recorded in
            // history; it is cleared afterwards so the next new project starts without it.
            string fullFileName = MainWindowModel.Instance.NewProjectFile;
            var item = DatabaseProject.Create(fullFileName);
            ProjectManager.AddToHistory(fullFileName);
            MainWindowModel.Instance.DbProject = item; 
            MainWindowModel.Instance.NewProjectFile = null;

            Messenger.Default.Send<SelectDatabaseTab>(new SelectDatabaseTab());
        }

        private void btnConnectToDb_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the connection form passes TestFilled; the backstage is
            // closed before the connection is added to the project.
            if (!databaseConnection1.Connection.TestFilled())
                return;
            MainWindowModel.Instance.BackstageVisible = false;
            DatabaseProject.Instance.AddServerConnection(databaseConnection1.Connection);
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.DefaultExt = ".dbm";
            saveFileDialog.Filter = "TeldaVan project (.dbm)|*.dbm";
            // The dialog opens on the name in the project file box; if it is cancelled,
            // NewProjectFile keeps its previous value.
            saveFileDialog.FileName = tbxProjectFile.Text;
            if (saveFileDialog.ShowDialog() == true)
            {
                MainWindowModel.Instance.NewProjectFile = saveFileDialog.FileName;
            }
        }

        public Backstage Backstage { get { return ribbonBackstage; } }

        /// <summary>
        /// Keeps the current tab when it is visible and belongs to a visible contextual group;
        /// otherwise it selects the first tab of the first visible contextual group, in
        /// ContextualGroups order. If no contextual group is visible, the selection is left alone.
        /// </summary>
        public void SwitchToContextualTab()
        {
            if (ribbon.SelectedTabItem != null && ribbon.SelectedTabItem.IsVisible)
            {
                foreach (RibbonContextualTabGroup group in ribbon.ContextualGroups)
                {
                    if (ribbon.SelectedTabItem.Group == group && group.IsVisible)
                        return;
                }
            }

            foreach (RibbonContextualTabGroup group in ribbon.ContextualGroups)
            {
                if (group.IsVisible)
                {
                    foreach (RibbonTabItem tab in ribbon.Tabs)
                    {
                        if (tab.Group == group)
                        {
                            // Only an ungrouped tab is remembered, so moving from one contextual
                            // tab to another keeps the earlier ungrouped tab as the way back.
                            if (ribbon.SelectedTabItem != null && ribbon.SelectedTabItem.Group == null)
                                _lastUngroupedTab = ribbon.SelectedTabItem;
                            ribbon.SelectedTabItem = tab;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when the selected tab belongs to a hidden contextual group: it returns to the
        /// remembered ungrouped tab, or to tab 0 when none is remembered, and forgets the
        /// remembered tab in both cases.
        /// </summary>
        public void FixTab()
        {
            if (ribbon.SelectedTabItem != null && ribbon.SelectedTabItem.Group != null && !ribbon.SelectedTabItem.Group.IsVisible)
            {
                if (_lastUngroupedTab != null)
                    ribbon.SelectedTabItem = _lastUngroupedTab;
                else
                    ribbon.SelectedTabIndex = 0;
                _lastUngroupedTab = null;  
            }
        }

        #region Query design

        /// <summary>
        /// Rebuilt on each opening from CurrentSqlView, so with no SQL view the menu stays empty.
        /// Each region name goes into Tag, which is how the shared click handler knows which region
        /// was chosen.
        /// </summary>
        private void btnRegionsOpened(object sender, EventArgs e)
        {
            btnRegions.Items.Clear();
            SqlViewModel sqlViewModel = MainWindowModel.Instance.CurrentSqlView;
            if (sqlViewModel == null)
                return;
            foreach (var region in sqlViewModel.Regions)
            {
                Button button = new Button()
                {
                    Header = region.Name,
                    SizeDefinition = (RibbonControlSizeDefinition)("Middle,Small"),
                };
                button.Click += btnRegions_Click;
                button.Tag = region.Name;
                btnRegions.Items.Add(button);
            }
        }

        private void btnRegions_Click(object sender, RoutedEventArgs e)
        {
            SqlViewModel sqlViewModel = MainWindowModel.Instance.CurrentSqlView;
            if (sqlViewModel == null)
                return;
            // The command receives the region name from Tag as its parameter.
            sqlViewModel.UseRegionCommand.Execute(((Button)sender).Tag);
        }

        private void btnCheckedRegionsOpened(object sender, EventArgs e)
        {
            // The first item is kept and every later one removed, so only the check boxes added on
            // earlier openings are replaced.
            while (btnCheckedRegions.Items.Count > 1)
            {
                btnCheckedRegions.Items.RemoveAt(1);
            }
            SqlViewModel sqlViewModel = MainWindowModel.Instance.CurrentSqlView;
            if (sqlViewModel == null)
                return;
            foreach (var region in sqlViewModel.Regions)
            {
                // The check state is copied from region.IsActive when the menu opens and is not
                // updated while it stays open.
                CheckBox button = new CheckBox()
                {
                    Header = region.Name,
                    SizeDefinition = (RibbonControlSizeDefinition)("Middle,Small"),
                    IsChecked = region.IsActive,
                };
                button.Click += btnCheckedRegions_Click;
                button.Tag = region.Name;
                btnCheckedRegions.Items.Add(button);
            }
        }

        private void btnCheckedRegions_Click(object sender, RoutedEventArgs e)
        {
            SqlViewModel sqlViewModel = MainWindowModel.Instance.CurrentSqlView;
            if (sqlViewModel == null)
                return;
            // SwitchRegion is passed the region name stored in Tag.
            sqlViewModel.SwitchRegion(((CheckBox)sender).Tag.ToString());
        }

        private void btnUseWorkspace_Opened(object sender, EventArgs e)
        {
            btnUseWorkspace.Items.Clear();
            List<WorkspaceProjectItem> workspaces = WorkspaceProjectItem.GetWorkspaces();
            bool separatorAdded = false;
            foreach (WorkspaceProjectItem workspace in workspaces)
            {
                // One separator is inserted just before the first workspace that is not
                // predefined; if the list begins with such a workspace it comes first, and if
                // there are none no separator appears.
                if (!separatorAdded && !workspace.IsPredefinedWorkspace)
                {
                    btnUseWorkspace.Items.Add(new System.Windows.Controls.Separator());
                    separatorAdded = true;
                }
                Button btn = new Button()
                {
                    Header = workspace.DisplayName,
                    SizeDefinition = (RibbonControlSizeDefinition)("Middle,Small"),
                };
                // The handler reads Tag only when clicked, so the workspace assigned on the next
                // line is in place by then.
                btn.Click += (s, ev) => new WorkspaceAppObject((WorkspaceProjectItem)btn.Tag).LoadWorkspace();
                btn.Tag = workspace;
                btnUseWorkspace.Items.Add(btn);
            }
        }

        /// <summary>
        /// Lists every subquery of the current design except the current one, and the menu stays
        /// empty when there is no design view or no current subquery.
        /// </summary>
        private void btnUseSubquery_Opened(object sender, EventArgs e)
        {
            btnUseSubquery.Items.Clear();

            var design = MainWindowModel.Instance.CurrentQueryDesignView;
            if (design == null)
                return;
            var cur = MainWindowModel.Instance.CurrentQueryDesignView.CurrentSubquery;
            if (cur == null)
                return;
            foreach (var sub in design.Subqueries)
            {
                if (sub != cur)
                {
                    Button btn = new Button()
                    {
                        Header = sub.Name,
                        SizeDefinition = (RibbonControlSizeDefinition)("Middle,Small"),
                    };
                    // cur and sub are captured when the menu opens, so a click adds the reference
                    // to the subquery that was current at that moment.
                    btn.Click += (s, ev) => cur.AddSubqueryReference(sub);
                    btnUseSubquery.Items.Add(btn);
                }
            }
        }

        /// <summary>
        /// Pushes the spinner's value to its binding source on every change instead of waiting for
        /// the binding's own update trigger.
        /// </summary>
        private void spinnerTopChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ((Spinner)sender).GetBindingExpression(Spinner.ValueProperty).UpdateSource();
        }

        #endregion

        #region Recently used menu

        /// <summary>
        /// The button's DataContext is the recent-server entry; its ItemName looks up the project
        /// item, which is cast to ServerProjectItem and used to open the search popup anchored at
        /// the button.
        /// </summary>
        private void btnServer_Click(object sender, RoutedEventArgs e)
        {
            var button = (System.Windows.Controls.Button)sender;
            RecentServerItem item = (RecentServerItem)button.DataContext;
            Controls.SearchInServerControl.ShowPopup(button, (ServerProjectItem)DatabaseProject.Instance.Items[item.ItemName]);
        }

        #endregion
    }
}
