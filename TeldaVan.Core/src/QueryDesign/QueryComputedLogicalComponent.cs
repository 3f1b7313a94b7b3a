/*
 * Holds one logical component: an ordered list of tables, the child components split off by
 * separator references, and the links to its parent. The constructor registers the instance with
 * the model and derives its alias from the model's running count. TryAssignUnassignedReferences
 * walks the component tree from the primary component down. It moves each leftover reference to
 * the first place that can hold it: inside the component, toward the parent, or in a descendant.
 */
using DbShell.Driver.Common.AbstractDb;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.QueryDesign
{
    public class QueryComputedLogicalComponent
    {
        public string ComponentAlias;
        public List<QueryComputedTable> Tables = new List<QueryComputedTable>();
        public List<QueryComputedLogicalComponent> ChildComponents = new List<QueryComputedLogicalComponent>();
        public QueryComputedTable ParentTable;
        public QueryComputedReference ParentReference;
        public QueryComputedLogicalComponent ParentComponent;
        public List<QueryComputedReference> ReferencesToParent = new List<QueryComputedReference>();

        public QueryComputedLogicalComponent(QueryComputedModel parent)
        {
            parent.AllLogicalComponents.Add(this);
            // The count is read after the Add, so the first component in a model becomes "comp_1",
            // the second "comp_2".
            ComponentAlias = "comp_" + parent.AllLogicalComponents.Count;
        }

        /// <summary>
        /// Throws on an empty component. AnalyseLogicalComponent always adds the start table first,
        /// so there this is the component's starting table.
        /// </summary>
        public QueryComputedTable PrimaryTable { get { return Tables.First(); } }

        /// <summary>
        /// Removes claimed references from the shared refs list, so each reference is claimed at
        /// most once. References nothing matches stay in refs for the caller.
        /// </summary>
        public void TryAssignUnassignedReferences(List<QueryComputedReference> refs)
        {
            List<QueryComputedTable> processed = new List<QueryComputedTable>();
            // Tables are visited in insertion order. A reference joining a table to any earlier
            // table is stored on the later table. The first table therefore never gets one from
            // this loop.
            foreach (var table in Tables)
            {
                // Iterates over a copy because refs is changed inside the loop.
                foreach (var join in new List<QueryComputedReference>(refs))
                {
                        if (processed.Any(x=>join.IsTableJoin(x, table)))
                    {
                        table.AdditionalReferences.Add(join);
                        refs.Remove(join);
                    }
                }
                processed.Add(table);
            }
            // Only references joining one of this component's tables to a table of the parent
            // component go to ReferencesToParent.
            if (ParentComponent != null)
            {
                foreach (var table in ParentComponent.Tables)
                {
                    foreach (var join in new List<QueryComputedReference>(refs))
                    {
                        if (Tables.Any(x => join.IsTableJoin(x, table)))
                        {
                            ReferencesToParent.Add(join);
                            refs.Remove(join);
                        }
                    }
                }
            }
                // Children receive whatever this component and its ancestors did not claim.
                foreach (var child in ChildComponents)
                {
                    child.TryAssignUnassignedReferences(refs);
                }
        }
    }
}
