/*
 * Two types for an extra filter on one column of a mapped table.
 * RdsAdditionalColumnFilterPersisted stores the column name, filter text and expression type as
 * XmlElem properties. RdsAdditionalColumnFilter is a live filter model tied to an RdsMappingTable,
 * and it pushes every user edit to that table.
 */
using System;
using TeldaVan.Core.Filtering;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.RelatedDataSync
{
    public class RdsAdditionalColumnFilterPersisted
    {
        [XmlElem]
        public String ColumnName { get; set; }
        [XmlElem]
        public String Filter { get; set; }
        [XmlElem]
        public FilterParserTool.ExpressionType FilterType { get; set; }
    }

    public class RdsAdditionalColumnFilter : ColumnFilterModel
    {
        RdsMappingTable _table;

        public RdsAdditionalColumnFilter(RdsMappingTable table)
        {
            _table = table;
        }

        public override void OnFilterUserChanged()
        {
            base.OnFilterUserChanged();
            // This runs after the base handling, so the table gets the column name, filter text
            // and expression type as they stand once that handling is done.
            _table.SetAdditionalFilter(ColumnName, Filter, FilterType);
        }
        public String ColumnName { get; set; }
        public FilterParserTool.ExpressionType FilterType;
        /// <summary>
        /// The type is not worked out from the filter text; it is whatever the caller put in the
        /// public FilterType field.
        /// </summary>
        public override FilterParserTool.ExpressionType FilterExpressionType
        {
            get { return FilterType; }
        }

    }
}
