/*
 * Base class for app objects backed by table-like data. Subclasses supply a view model, a DMLF
 * source and optionally a tabular source, and this class adds the data actions they share. Opening
 * data builds the subclass's view model and either reuses an existing document or opens a new one.
 * Excel, SQL generation, quick export, local DB and local storage actions all read TabularSource,
 * which is null here, so those actions stay disabled or skip the object until a subclass supplies
 * one. Export wizard jobs get their source tablespace from the selected tables and views on one
 * connection.
 */
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.LocalDb;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using DbShell.Core;
using DbShell.Driver.Common.Utility;
using DbShell.Excel;
using System;
using TeldaVan.Core.DbShellApi;
using DbShell.Common;
using TeldaVan.Core.Widgets.WidgetModels;
using TeldaVan.Core.Widgets.WidgetMiners;
using System.Text;
using TeldaVan.Core.DetailsView;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.Core.AppObjects
{
    public abstract class TableDataAppObject : AppObject
    {
        public abstract TableDataViewModelBase CreateTableDataViewModel();
        public abstract string Name { get; }
        public abstract string Schema { get; }

        public abstract DmlfSource CreateDmlfSource(string alias);
        
        public NameWithSchema FullName
        {
            // Null when Name is null. Schema may be null and is passed through as it is.
            get
            {
                if (Name == null) return null;
                return new NameWithSchema(Schema, Name);
            }
        }

        public void OpenData(Dictionary<ColumnAppObject, string> initialFilters = null)
        {
            // The license check against the number of open documents runs first. If it refuses,
            // nothing is created.
            if (!Licensing.AllowAddDocument(MainWindow.MainWindowModel.Instance.Documents.Count)) return;
            var model = CreateTableDataViewModel();
            if (model == null) return;

            // Without filters, a non-null result from ReuseContent ends the call and no new
            // document opens. With filters, reuse is skipped and the filters go into the new
            // model.
            if (initialFilters == null)
            {
                if (MainWindow.MainWindowModel.Instance.ReuseContent(model) != null) return;
            }
            else
            {
                model.InitFilters(initialFilters);
            }

            MainWindow.MainWindowModel.Instance.OpenDocumentModel(model);
        }

        public List<ColumnAppObject> GetColumns()
        {
            var lst = new List<ColumnOrParamAppObject>();
            GetColumnsOrParams(lst);
            // Every item is cast to ColumnAppObject, so a subclass that adds any other kind of
            // item makes this throw InvalidCastException.
            return lst.Cast<ColumnAppObject>().ToList();
        }

        protected bool FillJobTablespace(List<AppObject> objs, DatabaseDataTransferTablespace db, bool allowViews)
        {
            db.IsSelectedTables = true;
            // Distinct relies on the connection objects' own equality. Two or more distinct
            // connections stop the job with an error and false, before anything is checked.
            var conns = objs.Select(x => x.GetDatabaseConnection()).Distinct().ToList();
            if (conns.Count > 1)
            {
                Dialog.Error("Cannot export objects from more databases");
                return false;
            }
            var conn = conns.Single();
            db.DatabaseModel.SetConnection(conn);

            // Tables are checked by full name. Views are added only when allowViews is true. Any
            // other object type is ignored.
            foreach (var obj in objs)
            {
                var table = obj as TableAppObject;
                if (table != null)
                {
                    db.CheckTable(table.FullName, true);
                }

                if (allowViews)
                {
                    var view = obj as ViewAppObject;
                    if (view != null)
                    {
                        db.SelectedViews.Add(view.FullName);
                    }
                }
            }

            return true;
        }


        [PopupMenuEnabled("Open in MS Excel")]
        public bool OpenInExcelEnabled()
        {
            return TabularSource != null;
        }

        [PopupMenu("Open in MS Excel", MultiMode = MultipleMode.NativeMulti, ImageName = "/Images/excel_small.png", GroupName = "1", Weight = -8, RequiredFeature = "excel")]
        public void OpenInExcel(object[] objs)
        {
            // The batch opens one Excel window using the project's data format, copies each object
            // into a sheet named after its display name, then closes. Items that are not table
            // data or have no tabular source are skipped.
            var batch = new Batch();
            batch.Commands.Add(new NewWindow()
            {
                DataFormat = DatabaseProject.Instance.DataFormatSettings
            });
            foreach (var appObj in objs)
            {
                var tableAppObject = appObj as TableDataAppObject;
                if (tableAppObject == null) continue;
                var source = tableAppObject.TabularSource;
                if (source == null) continue;
                var copy = new CopyTable
                {
                    Source = source,
                    Target = new Sheet
                    {
                        SheetName = tableAppObject.DisplayName
                    }
                };
                batch.Commands.Add(copy);
            }
            batch.Commands.Add(new Close());
            MainWindowModel.Instance.RunProcess(batch, "Open in MS Excel");
        }

        [PopupMenuEnabled("Generate SQL from data")]
        public bool GenerateSqlFromDataEnabled()
        {
            return TabularSource != null;
        }

        [PopupMenu("Generate SQL from data", MultiMode = MultipleMode.SingleOnly, ImageName = "/Images/sqlsmall.png",
            GroupName = "generate", GroupWeight = 1)]
        public void GenerateSqlFromData()
        {
            var model = new GenerateSqlFromDataDialogModel(TabularSource);
            Dialog.GenerateSqlFromData(model);
        }

        [PopupMenu("Export wizard", MultiMode = MultipleMode.NativeMulti, ImageName = "/Images/exportsmall.png", GroupName = "1", Weight = MenuWeights.ExportData)]
        public void ExportWizard(object[] xobjs)
        {
            DoExportWizard(xobjs, null);
        }

        private void DoExportWizard(object[] xobjs, Action<DataTransferStep> mangleStep)
        {
            // Every selected object must be an AppObject, or the cast throws.
            var objs = xobjs.Cast<AppObject>().ToList();
            var jobModel = new JobViewModel();
            var step = new DataTransferStep(jobModel);
            jobModel.Steps.Add(step);
            jobModel.CurrentStep = step;
            // The job has a single step, so its step list is hidden.
            jobModel.StepListVisible = false;
            var db = step.ChooseSource<DatabaseDataTransferTablespace>();
            // If the connection check fails, no window opens and mangleStep never runs.
            if (!FillJobTablespace(objs, db, true)) return;
            // Lets a caller adjust the step before the window opens, as SaveToLocalStorage does to
            // set its target.
            mangleStep?.Invoke(step);
            MainWindowModel.Instance.NewJobWindow(jobModel);
        }

        [PopupMenuEnabled("Quick export")]
        public bool ExportDataEnabled()
        {
            return ModuleManager.Instance.SaveTableFormats.Count > 0 && TabularSource != null;
        }

        [PopupMenu("Quick export", MultiMode = MultipleMode.NativeMulti, ImageName = "/Images/quick_export_small.png",
            GroupName = "1", Weight = MenuWeights.ExportData)]
        public void QuickExport(object[] objs)
        {
            // For one object, its Name is suggested and its covering key is passed. For several,
            // the suggested name is the "_NAME_" placeholder itself.
            var exporter = new TableDataExporter(objs.Length == 1 ? Name : "_NAME_",
                objs.Length == 1 ? GetCoveringObjectKey() : null);
            // The dialog is shown again after a name clash. The loop ends when the dialog returns
            // false or a save has run.
            while (exporter.ShowDialog())
            {
                if (objs.Length == 1)
                {
                    // With a single object, the data saved is this object's own TabularSource.
                    exporter.Format.SaveData(TabularSource, exporter.FileName);
                    return;
                }
                else
                {
                    // Example: "export.csv" with two objects gives the same name twice, so an
                    // error shows and the dialog reopens. "_INDEX_.csv" gives "0.csv" and "1.csv".
                    var checkNames = new HashSet<string>();
                    bool unique = true;
                    foreach (var tuple in EnumFileNames(exporter.FileName, objs))
                    {
                        if (checkNames.Contains(tuple.Item2))
                        {
                            Dialog.Error("File name is not unique, add _NAME_ or _INDEX_ placeholders to your file name");
                            unique = false;
                            break;
                        }
                        checkNames.Add(tuple.Item2);
                    }
                    if (!unique) continue;
                    // EnumFileNames is enumerated again here. It yields the same names as the
                    // check above, because it depends only on the template and objs.
                    exporter.Format.SaveData(EnumFileNames(
                        exporter.FileName, objs).Select(
                            i => new SaveTableFormat.SaveItem
                            {
                                FileName = i.Item2,
                                Data = i.Item1.TabularSource
                            }));
                    return;
                }
            }
        }

        [PopupMenu("Save to local DB", MultiMode = MultipleMode.NativeMulti, ImageName = "/Images/localdb_small.png")]
        public void SaveToLocalDb(object[] xobjs)
        {
            var dbmodel = LocalDbViewModel.ChooseLocalDbTarget();
            if (dbmodel == null) return;
            var sources = new List<ITabularDataSource>();
            var names = new List<string>();
            // Objects without a tabular source are left out of both lists, so sources and names
            // stay aligned by position. Names are the bare table names, without schema.
            foreach (var appObj in xobjs.OfType<TableDataAppObject>())
            {
                var tableAppObject = appObj;
                var source = tableAppObject.TabularSource;
                if (source == null) continue;
                sources.Add(source);
                names.Add(appObj.FullName.Name);
            }
            dbmodel.AddDataFromTabularSources(sources, names);
        }

        [PopupMenu("Save to local storage", MultiMode = MultipleMode.NativeMulti, ImageName = "/Images/cdltablesmall.png", RequiredFeature = "storage_save")]
        public void SaveToLocalStorage(object[] xobjs)
        {
            // A single object is saved directly under its Name. Several go through the export
            // wizard with a local storage target instead.
            if (xobjs.Length == 1)
            {
                CdlTableAppObject.SaveToLocalStorage(Name, TabularSource);
                return;
            }

            DoExportWizard(xobjs, step =>
            {
                step.ChooseTarget<LocalStorageTablespace>();
            });
        }

        static IEnumerable<Tuple<TableDataAppObject, string>> EnumFileNames(string template, object[] objs)
        {
            var objIndex = 0;

            // The foreach casts each element, so objs must hold only TableDataAppObject instances.
            // The index starts at zero and follows the array order; a null schema becomes an empty
            // string.
            foreach (TableDataAppObject obj in objs)
            {
                var fileName = template;
                fileName = fileName.Replace("_NAME_", obj.Name);
                fileName = fileName.Replace("_SCHEMA_", obj.Schema ?? "");
                fileName = fileName.Replace("_INDEX_", objIndex.ToString());
                yield return new Tuple<TableDataAppObject, string>(obj, fileName);
                objIndex++;
            }                
        }

        /// <summary>
        /// Null by default, which keeps the Excel, SQL-generation and quick-export items disabled.
        /// </summary>
        public virtual ITabularDataSource TabularSource => null;

        public override void InitializeTemplate(IRazorTemplate tpl)
        {
            base.InitializeTemplate(tpl);
            // Gives the template the data source together with the name and schema.
            tpl.TabularData = TabularSource;
            tpl.Name = Name;
            tpl.Schema = Schema;
        }

        public override void GetDetails(DetailWidgetCollection detailCollection, IShellContext context, StringBuilder errorsSb,
            bool multipleObjects)
        {
            base.GetDetails(detailCollection, context, errorsSb, multipleObjects);

            var columns = GetColumnsOrParams();
            detailCollection.Add(new ColumnsLikeGridWidgetMiner("Columns", "/Images/columnsmall.png", columns.Count));
   
        }

        public override void GetColumnsLikeItems(string widget, ColumnsLikeGridWidgetModel model)
        {
            base.GetColumnsLikeItems(widget, model);
            if (widget == "Columns")
            {
                // The columns grid shows ordinals plus data type, length and table columns, which
                // FillColumns fills from this object's columns.
                model.Config.OrdinalVisible = true;
                model.Config.Info1Header = "Data type";
                model.Config.Info2Header = "Length";
                model.Config.Info3Header = "Table";
                model.FillColumns(GetColumnsOrParams().Cast<ColumnAppObject>());
            }         
        }
    }
}
