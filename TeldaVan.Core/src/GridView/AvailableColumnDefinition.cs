/*
 * Pairs a column name with the source column structure it describes.
 */
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.GridView
{
    public class AvailableColumnDefinition
    {
        public string Name;
        public ColumnInfo Source;
    }

}
