/*
 * Data-transfer tablespace for local storage: tables kept as .cdl files in the database project
 * folder, used as a source or a target. Available storages come from the project's CDL table
 * items, and the user either uses all of them or checks a subset, kept as a list of names that is
 * serialized with the step. StorageChooserItem binds a checkbox to that list. Sources and targets
 * map a mapping's input or output name to a .cdl path under ProjectFolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.AppObjects;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Jobs
{
    public class LocalStorageTablespace : DataTransferTablespaceModel
    {
        public bool IsTarget { get; private set; }
        public bool IsSource { get; private set; }
        public LocalStorageTablespace(DataTransferStep dataTransfer, bool isTarget)
            : base(dataTransfer)
        {
            IsTarget = isTarget;
            // IsSource is the negation of IsTarget.
            IsSource = !isTarget;
        }

        /// <summary>
        /// False means all storages are used; true means only the names in _selectedStorages.
        /// IsAllStorages and IsSelectedStorages are two views of this one flag.
        /// </summary>
        public bool _selectStorages = false;
        List<string> _selectedStorages = new List<string>();

        List<TablespaceItem> GetTablesItems()
        {
            List<TablespaceItem> ret = new List<TablespaceItem>();
            var items = Storages;
            // With selection on, only checked storages are exported; for example, project items a,
            // b and c with only "b" checked give one item.
            if (_selectStorages) items = items.Where(x => x.IsCheckedStorage).ToList();
            ret.AddRange(items.Select(x => new TablespaceItem(DataTransfer) { Name = x.Name, Image = "/Images/cdltablesmall.png", SimpleName = x.SimpleName }));

            return ret;
        }

        public override List<TablespaceItem> ExportedItems { get { return GetTablesItems(); } }

        public List<StorageChooserItem> Storages
        {
            get
            {
                // Builds a fresh list of chooser items on each read, one per CDL table project
                // item. Check state is not kept in the items but read from the parent's name list.
                return DatabaseProject.Instance.GetItems<CdlTableProjectItem>().Select(x => new StorageChooserItem(this, x.Name)).ToList();
            }
        }

        public bool IsAllStorages
        {
            get { return !_selectStorages; }
            set 
            { 
                // Assigning true turns selection off and assigning false turns it on; both
                // properties are then notified together.
                _selectStorages = !value;
                ChangedSelectStorages();
            }
        }

        /// <summary>
        /// Only IsSelectedStorages is serialized, since IsAllStorages is derived from it.
        /// </summary>
        [XmlElem]
        public bool IsSelectedStorages
        {
            get { return _selectStorages; }
            set 
            {
                _selectStorages = value;
                ChangedSelectStorages();
            }
        }

        [XmlCollection(typeof(string))]
        public List<string> SelectedStorages { get { return _selectedStorages; } }

        void ChangedSelectStorages()
        {
            NotifyChanged("IsAllStorages");
            NotifyChanged("IsSelectedStorages");
            NotifyChangedTablespace();
        }

        public bool IsCheckedStorage(string name)
        {
            return _selectedStorages.Contains(name);
        }

        public void CheckStorage(string name, bool value)
        {
            // A name that is already present is not added again, so the list holds no duplicates.
            // Unchecking removes the name if it is there.
            if (value && !_selectedStorages.Contains(name)) _selectedStorages.Add(name);
            if (!value) _selectedStorages.Remove(name);
            NotifyChangedTablespace();
        }


        public override ITabularDataSource CreateDbShellSource(DataTransferMapping map, JobErrorList errors, string fileNameOverride = null)
        {
            // The name is forced to the .cdl extension, so "orders.csv" becomes "orders.cdl" in the
            // project folder.
            return new CdlFile() { Name = Path.Combine(DatabaseProject.Instance.ProjectFolder, Path.ChangeExtension(map.InputName, ".cdl")) };
        }

        /// <summary>
        /// Applies the same folder and .cdl extension rule as the source, using the output name.
        /// </summary>
        public override ITabularDataTarget CreateDbShelTarget(DataTransferMapping map, JobErrorList errors, CopyTable copy)
        {
            return new CdlFile() { Name = Path.Combine(DatabaseProject.Instance.ProjectFolder, Path.ChangeExtension(map.OutputName, ".cdl")) };
        }

        public override DataTransferSource CreateSource(DataTransferMapping mapping)
        {
            return new LocalStorageSource(mapping, null, this);
        }


        public override DataTransferSource CreateSource(string inputName)
        {
            return new LocalStorageSource(null, inputName, this);
        }

        public override DataTransferTarget CreateTarget(DataTransferMapping mapping)
        {
            return new LocalStorageTarget(mapping);
        }

        public override string TypeName
        {
            get { return "LocalStorage"; }
        }

        public override string ToString()
        {
            return "Local storage";
        }

        
        public override string InfoText
        {
            get
            {
                return "Local storage files (table data stored locally as .CDL files in database project)";
            }
        }

    }

    public class LocalStorageTarget : DataTransferTarget
    {
        public LocalStorageTarget(DataTransferMapping mapping) : base(mapping) { }

        public override bool IsFixedTarget
        {
            get
            {
                return false;
            }
        }

        public string FilePath
        {
            get
            {
                // This is the same path the tablespace builds for its target, so the action text
                // and image describe the file that will be written.
                return Path.Combine(DatabaseProject.Instance.ProjectFolder, Path.ChangeExtension(Mapping.OutputName, ".cdl"));
            }
        }

        public override string ActionImage
        {
            get
            {
                // A file that already exists gets a warning image, because the transfer will
                // overwrite it.
                if (File.Exists(FilePath)) return "/Images/warningsmall.png";
                return "/Images/cdltablesmall.png";
            }
        }

        public override string ActionText
        {
            get
            {
                string shortname = Path.GetFileName(FilePath);
                if (File.Exists(FilePath)) return String.Format("Overwrite storage file {0}", shortname);
                return String.Format("Create storage file {0}", shortname);
            }
        }
    }

    public class LocalStorageSource : DataTransferSource
    {
        LocalStorageTablespace _tablespace;
        public LocalStorageSource(DataTransferMapping mapping, string inputName, LocalStorageTablespace tablespace)
            : base(mapping, inputName)
        {
            _tablespace = tablespace;
        }

        CdlTableAppObject AppObject
        {
            get
            {
                // Looks up the input name lower-cased in the project items and casts the match to
                // CdlTableProjectItem; a new app object is made on each read, and null is returned
                // when the name is not found.
                if (DatabaseProject.Instance.Items.ContainsKey(InputName.ToLower()))
                {
                    return new CdlTableAppObject((CdlTableProjectItem)DatabaseProject.Instance.Items[InputName.ToLower()]);
                }
                return null;
            }
        }


        public override TableInfo TableStructure
        {
            get 
            {
                CdlTableAppObject app = AppObject;
                if (app != null) return app.Strcuture;
                // With no matching project item, an empty TableInfo is returned rather than null.
                return new TableInfo(null);
            }
        }

        public override bool TestExists()
        {
            // Exists only when the project item is found and either all storages are used or the
            // input name is in the selected list. The list test uses the name as given, not
            // lower-cased.
            return AppObject != null && (_tablespace.IsAllStorages || _tablespace.SelectedStorages.Contains(InputName));
        }
    }


    public class StorageChooserItem
    {
        LocalStorageTablespace _parent;
        string _name;
        public StorageChooserItem(LocalStorageTablespace parent, string name)
        {
            _parent = parent;
            _name = name;
        }
        public bool IsCheckedStorage
        {
            get { return _parent.IsCheckedStorage(_name); }
            set { _parent.CheckStorage(_name, value); }
        }

        public string Name { get { return _name; } }

        /// <summary>
        /// For example, "orders.cdl" gives "orders". TablespaceItem.HasName compares against this
        /// value.
        /// </summary>
        public string SimpleName { get { return Path.GetFileNameWithoutExtension(_name); } }
    }

}
