/*
 * Represents a mapping input taken from a file source tablespace, where an input name is either a
 * file name or "file/item". TableStructure resolves the name through the tablespace, and
 * TestExists only checks that a matching file is listed.
 */
using System;
using System.Linq;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Core;
using DbShell.Common;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using System.IO;

namespace TeldaVan.Core.Jobs
{
    public class FileSourceModel : DataTransferSource
    {
        FileSourceTablespaceModel _tablespace;


        public FileSourceModel(DataTransferMapping mapping, String inputName, FileSourceTablespaceModel tablespace) : base(mapping, inputName) {
            this._tablespace = tablespace;
        }

        public override TableInfo TableStructure
        {
            get
            {
                TablespaceItem item = _tablespace.FindItem(InputName);
                // An empty structure with no database is returned when the name matches nothing,
                // when the file's analysis has not finished, or when the file is gone from disk.
                if (item == null || !File.Exists(item.SourceItem.FileName))
                    return new TableInfo((DatabaseInfo)null);
                else
                    return item.Structure;
            }
        }


        public override bool TestExists()
        {
            if (InputName == null)
                return false;
            string[] components = InputName.Split('/');
            // For "file/item", only the file part is checked, so the item does not need to be
            // analysed yet.
            if (components.Length == 2)
            {                               
                return _tablespace.Files.Any(x => x.HasName(components[0]));
            }
            return _tablespace.Files.Any(x => x.HasName(InputName));
        }
    }
}
