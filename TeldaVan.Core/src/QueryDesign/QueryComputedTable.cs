/*
 * Builds the computed form of a designer table. The constructor links the design table back to
 * this object through its Computed field, wraps each design column in a computed column owned by
 * this table, and uses the table's full SQL name as the key that ToString returns. The graph,
 * logical and parent fields stay unset, and the child and reference lists stay empty, until other
 * code assigns them.
 */
#region Using Directives

using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Structure;

#endregion

namespace TeldaVan.Core.QueryDesign
{
    public class QueryComputedTable
    {
        public readonly QueryDesignTable BasedOn;

        public List<QueryComputedColumn> Columns;

        public QueryComputedGraphComponent GraphComponent;
        public QueryComputedLogicalComponent LogicalComponent;
        public QueryComputedTable ParentTable;
        public string ComputedKey;

        public QueryComputedReference ParentReference;


        public bool IsJoined = false;

        public List<QueryComputedLogicalComponent> ChildComponents = new List<QueryComputedLogicalComponent>();
        public List<QueryComputedTable> ChildTables = new List<QueryComputedTable>();

        public List<QueryComputedReference> AdditionalReferences = new List<QueryComputedReference>();

        public QueryComputedTable(QueryDesignTable basedOn)
        {
            BasedOn = basedOn;
            // The back link is set before the columns are built, and a later computed table made
            // from the same design table replaces this link.
            basedOn.Computed = this;

            Columns = new List<QueryComputedColumn>(basedOn.Columns.Select(x => new QueryComputedColumn(x, this)));
            ComputedKey = basedOn.FullSqlName;
        }


        public override string ToString()
        {
            return ComputedKey;
        }
    }
}
