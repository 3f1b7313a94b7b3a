using System;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.RelatedDataSync
{
    /// <summary>
    /// Settings of one source table that differ from the defaults: checked, materialized, or
    /// read through a parameter. Stored in the step only while something is assigned.
    /// </summary>
    public class RdsTableDetails
    {
        [XmlElem]
        public String TableName { get; set; }

        [XmlElem]
        public bool IsChecked { get; set; }

        [XmlElem]
        public bool Materialize { get; set; }

        [XmlElem]
        public String ParameterName { get; set; }

        public bool IsSomethingAssigned
        {
            get { return IsChecked || Materialize || !String.IsNullOrEmpty(ParameterName); }
        }
    }
}
