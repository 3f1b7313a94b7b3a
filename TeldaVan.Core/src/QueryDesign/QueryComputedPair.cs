/*
 * Represents a join between two computed columns: the column carrying the filter and the column it
 * references. The constructor adds the pair to the Joins of both columns. ColumnBase1 and
 * ColumnBase2 expose the underlying design columns, in that order, to the designer base class.
 */
using TeldaVan.Core.DesignerTools;

namespace TeldaVan.Core.QueryDesign
{
	public class QueryComputedPair: DesignerReferenceColumnBase
	{
        public QueryComputedColumn ColWithFilter;
        public QueryComputedColumn ReferencedCol;

        public QueryComputedPair(QueryComputedColumn colWithFilter, QueryComputedColumn referencedCol)
        {
            ColWithFilter = colWithFilter;
            ReferencedCol = referencedCol;
            ColWithFilter.Joins.Add(this);
            ReferencedCol.Joins.Add(this);
        }

        public override DesignerColumnBase ColumnBase1
        {
            get
            {
                return ColWithFilter.BasedOn;
            }
        }

        public override DesignerColumnBase ColumnBase2
        {
            get
            {
                return ReferencedCol.BasedOn;
            }
        }
	}
}
