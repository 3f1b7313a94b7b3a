using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.Utility.Injecting;
using TeldaVan.Core.Interfaces;
using DbShell.Core;
using System.Windows.Forms;
using TeldaVan.Core.Utility;
using TeldaVan.Core.ContentModels;
using System.IO;
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Widgets.WidgetMiners;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Common;
using TeldaVan.Core.Project;
using TeldaVan.Core.DetailsView;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Core.AppObjects
{
    /// <summary>
    /// AppObject for CDL table - applicable to default data storage CDL files.
    /// - default storage files are manipulated as CDL tables
    /// </summary>
	public class CdlTableAppObject : FileAppObject
	{
		#region Constructors

		/// <summary>
		/// Both fields are filled lazily on first use and then reused, so the file connection and
		/// its structure are read at most once per object.
		/// </summary>
		private CdlFile _cdlFile;
		private TableInfo _tableInfo;

		/// <summary>
		/// The project item supplies the file path and name; nothing is opened here.
		/// </summary>
		public CdlTableAppObject(CdlTableProjectItem item) : base(item) { }

		#endregion

        /// <summary>
        /// Cast from <see cref="AppObject.Item"/>
        /// </summary>
		public new CdlTableProjectItem Item => (CdlTableProjectItem)_item;

        /// <summary>
        /// structure of this table
        /// </summary>
		public TableInfo Strcuture => _tableInfo ?? (_tableInfo = Source.GetRowFormat(TeldaVanScripting.CreateShellContext()));

		#region Abstract members

		/// <summary>
		/// Icon path is resolved by the WPF image loader and must exist among the application
		/// resources.
		/// </summary>
		public override string Image
		{
			get { return "/Images/cdltablesmall.png"; }
		}

		public override void ReloadProjectItemsViewModel()
		{
			MainWindowModel.Instance.ReloadProjectItemLists<CdlTableProjectItem>();
		}

		public override string FavoriteDefaultGroupName => "Local Storage";

		/// <summary>
		/// Key built from the "cdl" prefix and the item name, so two storages with the same name
		/// give the same covering key.
		/// </summary>
		public override string GetCoveringObjectKey()
		{
			return PropertySerializer.Serialize("cdl", new[] { "name", Item.Name });
		}

		#endregion

		#region Members

		/// <summary>
		/// CDL file connection to the target file
		/// </summary>
		public CdlFile CdlFile
		{
			// Connection points at the full path of the project item; if the item is renamed after
			// first use, this cached instance still points at the old path.
			get { return _cdlFile ?? (_cdlFile = new CdlFile {Name = Item.FullPath}); }
		}

        /// <summary>
        /// Use <see cref="CdlFile"/>
        /// </summary>
		public ITabularDataSource Source => CdlFile;

        /// <summary>
        /// Popup menu handler for data import 
        /// </summary>
        /// <param name="xobjs">Source</param>
        [PopupMenu("Import into database", ImageName = "/Images/importsmall.png", MultiMode = MultipleMode.NativeMulti, 
            RequiredFeature = "storage_export")]
        public void ImportIntoCurrentDatabase(object[] xobjs)
        {
            // Cast throws if any selected object is not an AppObject; non-CDL AppObjects pass and
            // are skipped below.
            var objs = xobjs.Cast<AppObject>().ToList();
            var job = new JobViewModel();
            var step = new DataTransferStep(job);
            job.Steps.Add(step);
            job.CurrentStep = step;
            // Single-step job, so the step list is hidden and the user lands directly on the
            // transfer step.
            job.StepListVisible = false;
            // Source must be chosen before the storage selection below is edited, since the
            // selection lives on the returned tablespace.
            var ls = step.ChooseSource<LocalStorageTablespace>();
            step.ChooseTarget<DatabaseDataTransferTablespace>();

            // Turning off "all storages" limits the transfer to the storages added in the loop;
            // with no CDL objects selected the list stays empty.
            ls.IsAllStorages = false;
            foreach (var xobject in objs)
            {
                var obj = xobject as CdlTableAppObject;
                if (obj != null)
                    ls.SelectedStorages.Add(obj.Name);
            }
            MainWindowModel.Instance.NewJobWindow(job);
        }

        /// <summary>
        /// Popup menu handler: open data
        /// </summary>
		[PopupMenu("Open data", ImageName = "/Images/table_datasmall.png", 
            MultiMode = MultipleMode.Sequencable, IsDefault = true)]
        public void OpenData()
        {
            // Opens a grid over the same cached data source, using the item name as the document
            // title.
            var m = new FileDataViewModel(Source, Item.Name);
            MainWindowModel.Instance.OpenDocumentModel(m);
        }

        /// <summary>
        /// default action - <see cref="OpenData"/>
        /// </summary>
        public override void DefaultAction()
        {
            OpenData();
        }

        /// <summary>
        /// number of columns
        /// </summary>
		public int ColumnCount => Strcuture.ColumnCount;

        /// <summary>
        /// columns of this table
        /// </summary>
        /// <param name="lst">destination list</param>
		public override void GetColumnsOrParams(List<ColumnOrParamAppObject> lst)
		{
			// First access reads the row format from the file; later calls reuse the cached
			// structure.
			foreach (var c in Strcuture.Columns)
			{
				lst.Add(new TableColumnAppObject(c));
			}
		}

        /// <summary>
        /// predefined SQL templates
        /// </summary>
        /// <param name="templates">destination list</param>
        public override void GetPredefinedSqlTemplates(HashSet<string> templates)
        {
            base.GetPredefinedSqlTemplates(templates);
            // Added after the base templates so the set also holds any inherited ones; adding an
            // existing name has no effect on a HashSet.
            templates.Add("CREATE");
        }

        /// <summary>
        /// Favoriet predefined SQL template
        /// </summary>
        /// <returns></returns>
        public override string GetDefaultPredefinedSqlTemplate()
        {
            return "CREATE";
        }

        /// <summary>
        /// Generate predefined SQL template
        /// </summary>
        /// <param name="template">Template name</param>
        /// <param name="dmp">Dumper</param>
        public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
        {
            // Any other template name writes nothing to the dumper.
            if (template=="CREATE")
            {
                dmp.CreateTable(Strcuture);
                dmp.EndCommand();
            }
        }

        /// <summary>
        /// Expands _NAME_ and _INDEX_ in the file name template per object, with a 0-based index.
        /// Example: "out_INDEX_.csv" for three tables gives out0.csv, out1.csv, out2.csv. The
        /// foreach cast throws if any object is not a CdlTableAppObject.
        /// </summary>
        private static IEnumerable<Tuple<CdlTableAppObject, string>> EnumFileNames(string template, object[] objs)
        {
            var objIndex = 0;
            foreach (CdlTableAppObject o in objs)
            {
                var n = template;
                n = n.Replace("_NAME_", o.Name);
                n = n.Replace("_INDEX_", objIndex.ToString());
                yield return Tuple.Create(o, n);
                ++objIndex;
            }
        }

        /// <summary>
        /// Popup menu handler: Quick export
        /// </summary>
        /// <param name="objs">objects to export</param>
        [PopupMenu("Quick export", MultiMode = MultipleMode.NativeMulti, ImageName = "/Images/quick_export_small.png", 
            RequiredFeature = "storage_export")]
        public void ExportData(object[] objs)
		{
            // With one object the dialog is prefilled with this table's name and covering key;
            // with several it gets the _NAME_ placeholder and no key.
            var dlg = new TableDataExporter(objs.Length == 1 ? Name : "_NAME_", objs.Length==1?GetCoveringObjectKey():null);
            // Loops until the dialog is cancelled or the names produced for all objects are
            // distinct, so no file overwrites another in the same export.
            while (true)
			{
                if (!dlg.ShowDialog())
                    return;

                if (objs.Length == 1)
                {
                    // Single export uses the chosen file name as is; placeholders are not expanded
                    // here.
                    dlg.Format.SaveData(Source, dlg.FileName);
                    return;
                }

                // Names are compared exactly as strings, so names that differ only in case pass
                // this check.
                var filenames = new HashSet<string>();
                var unique = true;
                foreach (var e in EnumFileNames(dlg.FileName, objs))
                {
                    if (filenames.Contains(e.Item2))
                    {
                        Dialog.Error("File name is not unique, add _NAME_ or _INDEX_ placeholders to your file name");
                        unique = false;
                        break;
                    }
                    filenames.Add(e.Item2);
                }
                if (unique)
                    break;
			}

            // EnumFileNames runs again lazily here; it yields the same names as the checked pass
            // because the template and object order are unchanged.
            dlg.Format.SaveData(EnumFileNames(dlg.FileName, objs).Select(
                i => new SaveTableFormat.SaveItem { FileName = i.Item2, Data = i.Item1.Source }
                ));

		}

		#endregion

        /// <summary>
        /// Override general object type
        /// </summary>
        public override string ObjectType => "Local storage";

        /// <summary>
        /// Utility routine to save data to local storage
        /// </summary>
        /// <param name="prefferedName">Preferred file name</param>
        /// <param name="data">Data source</param>
        public static void SaveToLocalStorage(string prefferedName, ITabularDataSource data)
        {
            // A null result means the user cancelled; an empty name still goes on.
            var filename = Dialog.InputBox("Please choose local storage name", prefferedName);
            if (filename==null)
                return;

            // Extension is forced to .cdl, and the name is resolved against the project folder; a
            // rooted name from the user makes Path.Combine ignore the folder.
            var cdlname = Path.Combine(DatabaseProject.Instance.ProjectFolder, Path.ChangeExtension(filename, ".cdl"));
            // Overwriting an existing file needs explicit confirmation; declining aborts without
            // saving.
            if (File.Exists(cdlname) &&
                !Dialog.Confirm(string.Format("File {0} already exist, overwrite?", cdlname)))
                return;

            // Copy runs through the main window's process runner, with data read from the given
            // source into a new CDL file at the chosen path.
            var copy = new CopyTable
            {
                Source = data,
                Target = new CdlFile
                {
                    Name = cdlname,
                }
            };
            MainWindowModel.Instance.RunProcess(copy, String.Format("Save to storage {0}", cdlname));
        }

        /// <summary>
        /// Get details: columns
        /// </summary>
        /// <param name="detailCollection">details widget collection to populate</param>
        /// <param name="context">context</param>
        /// <param name="errorsSb">error string builder</param>
        /// <param name="multipleObjects">if true, widget to get content of multiple objects, otherwise single value</param>
        public override void GetDetails(DetailWidgetCollection detailCollection, IShellContext context, StringBuilder errorsSb,
            bool multipleObjects)
        {
            base.GetDetails(detailCollection, context, errorsSb, multipleObjects);

            // Column count for the widget comes from the table structure, which is read on first
            // access.
            var columns = GetColumnsOrParams();
            detailCollection.Add(new ColumnsLikeGridWidgetMiner("Columns", "/Images/columnsmall.png", columns.Count));
        }

        /// <summary>
        /// Fill columns to widget model
        /// </summary>
        /// <param name="widget">widget miner content id - used to switch each miner</param>
        /// <param name="model">Column model to fil</param>
        public override void GetColumnsLikeItems(string widget, ColumnsLikeGridWidgetModel model)
        {
            base.GetColumnsLikeItems(widget, model);

            // Only the "Columns" miner is filled here; other widget ids are left to the base
            // implementation.
            if (widget == "Columns")
            {
                model.Config.OrdinalVisible = true;
                model.Config.Info1Header = "Data type";
                model.Config.Info2Header = "Length";
                model.Config.Info3Header = "Table";
                // Cast assumes every entry is a ColumnAppObject; any other kind of entry makes it
                // throw.
                model.FillColumns(GetColumnsOrParams().Cast<ColumnAppObject>());
            }
        }
	}
}
