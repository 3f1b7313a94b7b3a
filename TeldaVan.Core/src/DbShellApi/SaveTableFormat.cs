/*
 * Describes a data export format with a display name and extension, whose child commands do the
 * saving. Running it registers it with the module manager. SaveData later runs the children once
 * per file by handing a batch to MainWindowModel.RunProcess.
 */
using TeldaVan.Core.DbShellApi.Utility;
using TeldaVan.Core.Project;
using DbShell.Common;
using DbShell.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.DbShellApi
{
    public class SaveTableFormat : RunnableWrapper, TeldaVan.Core.DbShellApi.Utility.IAddonHolder
    {
        /// <summary>
        /// Pairs a data source with its target file name; each pair becomes the data and file
        /// variables.
        /// </summary>
        public class SaveItem
        {
            public string FileName;
            public ITabularDataSource Data;
        }

        [DbShell.Driver.Common.Utility.XamlProperty]
        public string DisplayName { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public string Extension { get; set; }
        [DbShell.Driver.Common.Utility.XamlProperty]
        public bool IsDefault { get; set; }

        [DbShell.Driver.Common.Utility.XamlProperty]
        public string AddonId { get; set; }

        protected override void MakeRegistrations()
        {
            ModuleManager.Instance.Add(this);
        }

        /// <summary>
        /// Replaces the wrapper's default "Please wait" text.
        /// </summary>
        protected override string Message
        {
            get { return "Saving data"; }
        }

        public override string ToString()
        {
            return this.DisplayName;
        }

        public void SaveData(ITabularDataSource data, string file)
        {
            SaveData(new[] { new SaveItem() { Data = data, FileName = file } });
        }

        /// <summary>
        /// Builds one batch in which each item sets data and file, followed by the children. For
        /// example, two items and three children give ten commands. The description reads "Export
        /// to x.csv" for one item and "Export N files" otherwise, including zero.
        /// </summary>
        public void SaveData(IEnumerable<SaveItem> items)
        {
            // An array is reused as it is, so items is enumerated only once.
            var aitems = items as SaveItem[] ?? items.ToArray();
            Batch bat = CreateBatch(
                aitems,
                (item, dct) =>
                {
                    dct["data"] = item.Data;
                    dct["file"] = item.FileName;
                }
            );

            var desc = aitems.Length == 1 ? String.Format("Export to {0}", System.IO.Path.GetFileName(aitems[0].FileName)) : String.Format("Export {0} files", aitems.Length);

            TeldaVan.Core.MainWindow.MainWindowModel.Instance.RunProcess(bat, desc);
        }
    }
}
