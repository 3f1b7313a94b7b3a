using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.RelatedDataSync
{
    /// <summary>
    /// The checked source columns sharing one alias, across the tables that have such a column.
    /// </summary>
    public class RdsSourceColumnGroupModel
    {
        public string Name { get; private set; }
        public List<RdsSourceTableModel> Tables { get; private set; } = new List<RdsSourceTableModel>();

        public RdsSourceColumnGroupModel(string name)
        {
            Name = name;
        }

        public List<RdsSourceColumnModel> TableColumns
        {
            get { return Tables.Distinct().SelectMany(t => t.Columns.Where(c => c.IsChecked && c.Alias == Name)).ToList(); }
        }

        /// <summary>
        /// True when the alias stands for a primary key column of one of the tables.
        /// </summary>
        public bool IsKeyColumn
        {
            get { return TableColumns.Any(c => c.Column != null && c.Column.PrimaryKey); }
        }
    }
}
