/*
 * Represents one design column inside a computed query model, tied to its table, with the joins it
 * takes part in. The constructor links the column back to its source through basedOn.Computed, so
 * each design column points at its latest computed counterpart.
 */
using System.Collections.Generic;
using DbShell.Driver.Common.AbstractDb;

namespace TeldaVan.Core.QueryDesign
{
	public class QueryComputedColumn
	{
        public QueryDesignColumn BasedOn;
        public QueryComputedColumnConditionType ConditionType;
        /// <summary>
        /// Filled by the QueryComputedPair constructor, which adds the pair to the Joins of both of
        /// its columns.
        /// </summary>
        public List<QueryComputedPair> Joins = new List<QueryComputedPair>(); 
        public QueryComputedTable Table;
        public QueryComputedColumn JoinColumn;
        public QueryComputedReference JoinReference;

        public QueryComputedColumn(QueryDesignColumn basedOn, QueryComputedTable table)
        {
            BasedOn = basedOn;
            Table = table;
            basedOn.Computed = this;   
        }
	}
}
