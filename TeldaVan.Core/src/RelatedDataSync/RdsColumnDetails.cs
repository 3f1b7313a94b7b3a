/*
 * Holds the settings for one column: table, column, alias, an unchecked flag and a filter, each
 * stored as an XmlElem property. IsSomethingAssigned tells whether any of them differs from a
 * plain, untouched column.
 */
using System;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.RelatedDataSync
{
    public class RdsColumnDetails
    {
        [XmlElem]
        public String TableName { get; set; }

        [XmlElem]
        public String ColumnName { get; set; }

        [XmlElem]
        public String ColumnAlias { get; set; }

        [XmlElem]
        public bool IsUnchecked { get; set; }

        [XmlElem]
        public String Filter { get; set; }


        /// <summary>
        /// True if the column is unchecked, if the filter is non-empty, or if the alias is
        /// non-empty and differs from the column name. The comparison is case-sensitive, so alias
        /// "Id" on column "Id" counts as unassigned, but alias "ID" counts as assigned.
        /// </summary>
        public bool IsSomethingAssigned
        {
            get
            {
                if (IsUnchecked) return true;
                if (!String.IsNullOrEmpty(ColumnAlias))
                    if (ColumnAlias != ColumnName) return true;
                if (!String.IsNullOrEmpty(Filter)) return true;
                return false;
            }
        }
    }
}
