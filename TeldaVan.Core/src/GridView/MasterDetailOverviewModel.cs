/*
 * Builds the list of detail views a user can open beside a master table grid. The list has titled
 * groups: saved custom master/detail items, user widgets that target the same table, map views
 * from latitude/longitude or geography columns, and single-column foreign keys in both directions.
 * DetailsCollection has no backing field and rebuilds the whole list on every read. The search and
 * add commands therefore only change state and raise change notifications for it. In full-overview
 * mode the search text is stored on the table data model and read back when a new overview model
 * is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Relations;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.Widgets.UserWidgets;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.GridView
{
    public class MasterDetailOverviewModel : MasterDetailModelBase
    {
        /// <summary>
        /// Full mode stores the search text on the table data model. It also puts the column or
        /// constraint name in foreign key titles, and it lets custom items show a delete command
        /// (see TableDataDetailItem.DeleteCommandVisible).
        /// </summary>
        public bool IsFullOverview { get; private set; }

        public ICommand AddMasterDetailCommand { get; private set; }

        public string SearchText { get; set; }

        public ICommand SearchCommand { get; private set; }

        public MasterDetailOverviewModel(TableDataAppObject master, TableDataViewModelBase tableDataModel, bool isFullOverview)
            : base(master, tableDataModel)
        {
            IsFullOverview = isFullOverview;
            if (IsFullOverview)
            {
                SearchText = TableDataModel.MasterDetailOverviewSearchText;
            }
            AddMasterDetailCommand = new RelayCommand(p=>AddMasterDetail());
            // The command parameter is converted with ToString, so it must not be null.
            SearchCommand = new RelayCommand(p=>FilterCollection(p.ToString()));
        }

        private void FilterCollection(string text)
        {
            SearchText = text;
            if (IsFullOverview)
            {
                TableDataModel.MasterDetailOverviewSearchText = text;
            }
            // Raising DetailsCollection makes bindings call the getter again, which rebuilds the
            // list and filters it with the new SearchText.
            NotifyChanged("SearchText");
            NotifyChanged("DetailsCollection");
        }

        private void AddMasterDetail()
        {
            var model = new ChooseReferenceViewModel(Master, null);
            // Nothing is created or saved when the dialog is cancelled or returns no column path.
            if (Dialog.ShowChooseReferenceWindow(model)&&model.Result!=null)
            {
                var md = new MasterDetailProjectItem(DatabaseProject.Instance);
                // The item is keyed by the master's covering object key. DetailsCollection
                // compares TableDataViewName with this same key, so the new item appears under
                // "Custom details" after the notification.
                md.TableDataViewName = Master.GetCoveringObjectKey();
                md.ColumnsPath = model.Result;
                DatabaseProject.Instance.AddProjectItem(md);
                DatabaseProject.Instance.SaveProjectItem(md);
                NotifyChanged("DetailsCollection");
            }
        }

        public List<TableDataDetailItem> DetailsCollection
        {
            get
            {
                var ret = new List<TableDataDetailItem>();
                // Without a display there are no columns to inspect, so an empty list is returned
                // and no group titles appear.
                if (TableDataModel.Display == null) return ret;

                ret.Add(new TableDataDetailItem(this, TableDataModel, null) { IsGroupTitle = true, Title = "Custom details" });
                var keyMaster = Master.GetCoveringObjectKey();
                foreach (var item in DatabaseProject.Instance.GetItems<MasterDetailProjectItem>())
                {
                    // Saved items with an empty column path, or belonging to another master, are
                    // skipped.
                    if (item.ColumnsPath.Count == 0) continue;
                    if (item.TableDataViewName != keyMaster) continue;

                    ret.Add(new TableDataDetailItem(this, TableDataModel, item) { Image = item.Image, Title = item.HeaderText });
                }

                ret.Add(new TableDataDetailItem(this, TableDataModel, null) { IsGroupTitle = true, Title = "User widgets" });
                foreach (var w in DatabaseProject.Instance.GetItems<UserWidgetProjectItem>())
                {
                    if (!w.Target.IsTable) continue;
                    if (w.Target.FullName != Master.FullName) continue;

                    // This wrapper item is built on each read to carry the widget and is not added
                    // to the project.
                    var md = new MasterDetailProjectItem(DatabaseProject.Instance) { UserWidget = w };
                    ret.Add(new TableDataDetailItem(this, TableDataModel, md) { Image = w.WidgetImage, Title = w.Name });
                }

                ret.Add(new TableDataDetailItem(this, TableDataModel, null) { IsGroupTitle = true, Title = "Maps" });
                // Both columns are matched by result name, ignoring case, and only the first match
                // of each is used. Example: columns "Latitude" and "LONGITUDE" produce one map
                // entry, while a table with only a latitude column produces none.
                var lat = TableDataModel.Display.Columns.FirstOrDefault(x => String.Compare(x.ResultName, "latitude", StringComparison.OrdinalIgnoreCase) == 0);
                var lng = TableDataModel.Display.Columns.FirstOrDefault(x => String.Compare(x.ResultName, "longitude", StringComparison.OrdinalIgnoreCase) == 0);
                if (lat != null && lng != null)
                {
                    var md = new MasterDetailProjectItem(DatabaseProject.Instance) 
                        {LatitudeName = lat.ResultName, LongitudeName = lng.ResultName};
                    ret.Add(new TableDataDetailItem(this, TableDataModel, md)
                        {Image = "/Images/map_small.png", Title = "Latitude/Longitude"});
                }
                // Each geography-typed column gets its own map entry. Columns without an
                // underlying table column are left out because their data type is unknown.
                foreach(var geo in TableDataModel.Display.Columns.Where(x=>x.TableColumn!=null&& 
                    String.Compare(x.TableColumn.DataType, "geography", StringComparison.OrdinalIgnoreCase)==0))
                {
                    var md = new MasterDetailProjectItem(DatabaseProject.Instance) {SpatialName = geo.ResultName};
                    ret.Add(new TableDataDetailItem(this, TableDataModel, md)
                        { Image = "/Images/map_small.png", Title = String.Format("GEO ({0})", geo.HeaderText) });
                }

                ret.Add(new TableDataDetailItem(this, TableDataModel, null) { IsGroupTitle = true, Title = "Referenced tables" });
                if (TableDataModel.BaseTableName != null)
                {
                    var table = TableDataModel.DataConnection.Structure.FindTable(TableDataModel.BaseTableName);

                    if (table != null)
                    {
                        foreach (ForeignKeyInfo fk in table.ForeignKeys)
                        {
                            // Only single-column keys become entries, and keys spanning several
                            // columns are skipped.
                            if (fk.Columns.Count == 1)
                            {
                                var md = new MasterDetailProjectItem(DatabaseProject.Instance);
                                // For a referenced table the path runs from this table's key
                                // column to the column it points at.
                                md.ColumnsPath.Add(new ReferenceColumnModel{FromColumn=new TableColumnAppObject(fk.Columns[0].RefColumn),
                                    ToColumn=new TableColumnAppObject(fk.RefColumns[0].RefColumn)});
                                ret.Add(new TableDataDetailItem(this, TableDataModel, md)
                                {
                                    Image = "/Images/link_small.png",
                                    Title = IsFullOverview?String.Format("{0} ({1})", fk.RefTableFullName, fk.Columns[0].Name):fk.RefTableFullName.ToString()
                                });
                            }                            
                        }
                    }
                }
            
                ret.Add(new TableDataDetailItem(this, TableDataModel, null) { IsGroupTitle = true, Title = "Dependent tables" });
                if (TableDataModel.BaseTableName != null)
                {
                    var table = TableDataModel.DataConnection.Structure.FindTable(TableDataModel.BaseTableName);

                    if (table != null)
                    {
                        foreach (ForeignKeyInfo fk in table.GetReferences())
                        {
                            if (fk.Columns.Count == 1)
                            {
                                var md = new MasterDetailProjectItem(DatabaseProject.Instance);
                                // For a dependent table the direction is reversed: from this
                                // table's referenced column to the foreign key column in the owner
                                // table.
                                md.ColumnsPath.Add(new ReferenceColumnModel
                                {
                                    FromColumn = new TableColumnAppObject(fk.RefColumns[0].RefColumn),
                                    ToColumn = new TableColumnAppObject(fk.Columns[0].RefColumn)
                                });
                                ret.Add(new TableDataDetailItem(this, TableDataModel, md)
                                {
                                    Image = "/Images/referencessmall.png",
                                    Title = IsFullOverview?String.Format("{0} ({1})", fk.OwnerTable.FullName, fk.ConstraintName):fk.OwnerTable.FullName.ToString()
                                });
                            }
                        }
                    }
                }
                // Group titles are kept here so that each surviving entry keeps its heading, and
                // only entry titles are tested against SearchText.
                ret.RemoveAll(x => !x.IsGroupTitle&&!AppObject.QuickSearchTest(SearchText, x.Title));
                // Drops each group title that is followed by another title or by the end of the
                // list. Example: [Custom details, User widgets, W1, Maps] loses "Custom details"
                // (i is decremented so the same index is checked again), keeps "User widgets", and
                // loses "Maps" as the last row.
                for (int i = 0; i < ret.Count; i++)
                {
                    if (!ret[i].IsGroupTitle) continue;
                    if (i + 1 < ret.Count && !ret[i + 1].IsGroupTitle) continue;
                    ret.RemoveAt(i);
                    --i;
                }

                return ret;
            }
        }
    }
}
