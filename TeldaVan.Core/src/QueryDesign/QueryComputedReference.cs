/*
 * Represents a join between two computed tables, identified by a key that does not depend on the
 * order the tables are given in. BasedOn is null for joins derived from filter conditions. When a
 * design reference is given, it is linked back to this object. Columns holds the paired join
 * columns.
 */
using System;
using System.Collections.Generic;
using DbShell.Driver.Common.DmlFramework;

namespace TeldaVan.Core.QueryDesign
{
    public class QueryComputedReference
    {
        public readonly QueryComputedTable Table1;
        public readonly QueryComputedTable Table2;

        public QueryDesignReference BasedOn;

        public List<QueryComputedPair> Columns = new List<QueryComputedPair>();

        public string ComputedKey;

        public QueryComputedReference(QueryComputedTable table1, QueryComputedTable table2, QueryDesignReference basedOn)
        {
            BasedOn = basedOn;
            if (basedOn != null)
                basedOn.Computed = this;
            // Ordering the tables by ComputedKey, ignoring case, means passing (B, A) or (A, B)
            // both store Table1 = A.
            if (String.Compare(table1.ComputedKey, table2.ComputedKey, StringComparison.OrdinalIgnoreCase) < 0)
            {
                Table1 = table1;
                Table2 = table2;
            }
            else
            {
                Table1 = table2;
                Table2 = table1;
            }

            // For example, tables with keys "A" and "B" give the key "A|B" whichever order they
            // were passed in.
            ComputedKey = Table1.ComputedKey + "|" + Table2.ComputedKey;
        }

        public bool IsLogicalComponentSeparator
        {
            // A reference without a design reference is never a separator.
            get { return BasedOn != null && BasedOn.IsLogicalComponentSeparator; }
        }
        public bool IsTableJoin(QueryComputedTable t1, QueryComputedTable t2)
        {
            // Matches the tables in either order.
            return Table1 == t1 && Table2 == t2 || Table1 == t2 && Table2 == t1;
        }

        public override string ToString()
        {
            return ComputedKey;
        }
    }
}
