/*
 * Splits the tables of one connected graph into logical components, which are trees of tables
 * joined by references. AnalyseLogicalComponents picks a primary table and copies Tables and
 * NativeReferences into working lists. AnalyseLogicalComponent then grows a component outward from
 * it, one joinable table at a time. A reference marked as a logical component separator starts a
 * child component, which draws on the same working lists. References left unassigned are later
 * handed to TryAssignUnassignedReferences, which needs AnalyseLogicalComponents to have run first,
 * since that is what sets PrimaryLogicalComponent.
 */
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.QueryDesign
{
    public class QueryComputedGraphComponent
    {
        public List<QueryComputedTable> Tables;
        public QueryComputedModel Parent;
        public QueryComputedTable PrimaryTable;
        public QueryComputedLogicalComponent PrimaryLogicalComponent;
        public List<QueryComputedLogicalComponent> LogicalComponents = new List<QueryComputedLogicalComponent>();
        public List<QueryComputedReference> NativeReferences = new List<QueryComputedReference>();

        /// <summary>
        /// Working lists shared by every recursive AnalyseLogicalComponent call. Once a table or
        /// reference is taken from them, no other component can claim it.
        /// </summary>
        List<QueryComputedTable> _availableTables;
        List<QueryComputedReference> _availableRefs;

        public QueryComputedGraphComponent(QueryComputedTable table, QueryComputedModel parent)
        {
            Tables = new List<QueryComputedTable>() {table};
            table.GraphComponent = this;
            Parent = parent;
        }

        /// <summary>
        /// Builds one component, with startTable as its first table. Each pass finds a still-unused
        /// table that some unused reference joins to a table already in the component, and consumes
        /// that table and that reference. A separator reference recurses, so the child component
        /// absorbs everything reachable through it first. The loop ends when no table is left or
        /// none is reachable. Tables with no reference path to the start stay in _availableTables
        /// and get no component.
        /// </summary>
        QueryComputedLogicalComponent AnalyseLogicalComponent(QueryComputedTable startTable)
        {
            var logcmp = new QueryComputedLogicalComponent(Parent);
            LogicalComponents.Add(logcmp);
            logcmp.Tables.Add(startTable);
            startTable.LogicalComponent = logcmp;
            while (_availableTables.Count>0)
            {
                var table = _availableTables.FirstOrDefault(x=>_availableRefs.Any(y=>logcmp.Tables.Any(z=>y.IsTableJoin(x, z))));
                if (table == null)
                    break;
                _availableTables.Remove(table);
                // The table to attach under, chosen as the first component table that an unused
                // reference joins to the chosen table.
                var basetbl = logcmp.Tables.FirstOrDefault(x => _availableRefs.Any(y=>y.IsTableJoin(x, table)));
                if (basetbl != null)
                {
                    var refr = _availableRefs.First(x => x.IsTableJoin(basetbl, table));
                    _availableRefs.Remove(refr);
                    if (refr.IsLogicalComponentSeparator)
                    {
                        var child = AnalyseLogicalComponent(table);
                        basetbl.ChildComponents.Add(child);
                        child.ParentReference = refr;
                        child.ParentTable = basetbl;
                        child.ParentComponent = logcmp;
                        logcmp.ChildComponents.Add(child);
                    }
                    else
                    {
                        logcmp.Tables.Add(table);
                        basetbl.ChildTables.Add(table);
                        table.ParentReference = refr;
                        table.ParentTable = basetbl;
                        table.LogicalComponent = logcmp;
                    }
                }

            }
            return logcmp;
        }

        public void AnalyseLogicalComponents()
        {
            if (!Tables.Any())
                return;
            _availableTables = new List<QueryComputedTable>(Tables);
            // Falls back to the first table when none is flagged primary. The emptiness check
            // above keeps this from being null.
            PrimaryTable = Tables.FirstOrDefault(x=>x.BasedOn.IsPrimaryTable) ?? Tables.FirstOrDefault();
            _availableTables.Remove(PrimaryTable);
            _availableRefs = new List<QueryComputedReference>(NativeReferences);

            PrimaryLogicalComponent = AnalyseLogicalComponent(PrimaryTable);
        }

        public void TryAssignUnassignedReferences(List<QueryComputedReference> refs)
        {
            PrimaryLogicalComponent.TryAssignUnassignedReferences(refs);
        }
    }
}
