/*
 * Builds the folder and item lists for a New dialog from the module manager's registered items.
 * Items are grouped by folder name, both levels are sorted by name, and an initial selection is
 * chosen. The item list shown follows the selected folder, and the description follows the
 * selected item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.DialogModels
{
    public class NewDialogModel: ViewModelBase
    {
        public List<Folder> Folders
        {
            get; private set; 
        }

        public class Folder
        {
            public string Name { get; set; }
            public List<NewDialogItem> Items { get; private set; }

            public Folder()
            {
                Items=new List<NewDialogItem>();
            }

            public override string ToString()
            {
                return Name;
            }
        }

        public NewDialogModel()
        {
            Folders=new List<Folder>();
            // A folder is created the first time its name appears. An item marked IsDefault
            // selects both its folder and itself, and a later default replaces an earlier one.
            foreach (var item in ModuleManager.Instance.NewDialogItems)
            {
                var folder = Folders.FirstOrDefault(f => f.Name == item.Folder);
                if (folder == null)
                {
                    folder=new Folder {Name = item.Folder};
                    Folders.Add(folder);
                }
                folder.Items.Add(item);
                if (item.IsDefault)
                {
                    selectedFolder = folder;
                    selectedItem = item;
                }
            }
            Folders.Sort((a,b)=>String.Compare(a.Name,b.Name));
            Folders.ForEach(f=>f.Items.Sort((a,b)=>String.Compare(a.Name,b.Name)));
            // As a fallback, the first folder after sorting is selected, then the first item of
            // whichever folder is selected, read through Items.
            if (selectedFolder==null && Folders.Any())
                selectedFolder = Folders[0];
            if (selectedItem==null && Items.Any())
                selectedItem = Items[0];
        }

        private Folder selectedFolder;
        public Folder SelectedFolder
        {
            get { return selectedFolder; }
            set
            {
                selectedFolder = value;
                NotifyChanged("SelectedFolder");
                NotifyChanged("Items");
            }
        }

        /// <summary>
        /// Returns the selected folder's own list, not a copy; with no folder selected it returns a
        /// new empty list.
        /// </summary>
        public List<NewDialogItem> Items
        {
            get
            {
                if (SelectedFolder != null)
                    return SelectedFolder.Items;
                return new List<NewDialogItem>();
            }
        }

        private NewDialogItem selectedItem;
        public NewDialogItem SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                NotifyChanged("SelectedItem");
                NotifyChanged("Description");
            }
        }

        public string Description
        {
            get
            {
                if (SelectedItem != null)
                    return SelectedItem.Description;
                return null;
            }
        }
    }
}
