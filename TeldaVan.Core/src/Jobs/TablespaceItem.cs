/*
 * Describes one table offered by a tablespace: its name, short name, image and optional structure,
 * with a column count and a quoted column list derived from that structure.
 */
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using System;
using System.Linq;

namespace TeldaVan.Core.Jobs
{
    public class TablespaceItem
    {
        public FileSourceItem SourceItem;

        public DataTransferStep DataTransfer { get; private set; }

        public TablespaceItem(DataTransferStep dataTransfer)
        {
            DataTransfer = dataTransfer;
        }

        public string Name { get; set; }

        public string SimpleName { get; set; }

        public string Image { get; set; }

        public TableInfo Structure { get; set; }

        public int ColumnCount
        {
            // Returns 0 when no structure is set.
            get { if (Structure == null) return 0; return Structure.Columns.Count; }
        }

        public string ColumnsText
        {
            get
            {
                if (Structure == null) return "";
                // Quotes each column name and joins them with commas; for example, columns id and
                // name give "id", "name". Empty when no structure is set.
                return Structure.Columns.Select(x => "\"" + x.Name + "\"").CreateDelimitedText(", ");
            }
        }


        public override string ToString()
        {
            return Name;
        }

        public bool HasName(string name)
        {
            // Compares with SimpleName, ignoring case, so "Orders" matches "orders".
            return string.Compare(name, SimpleName, StringComparison.OrdinalIgnoreCase) == 0;
        }

    }

}
