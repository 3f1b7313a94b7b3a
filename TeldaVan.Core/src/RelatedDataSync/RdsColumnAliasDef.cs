/*
 * Serializable record that gives a column of a table an alias; each property is stored as its own
 * XML element, and the values are not checked.
 */
using System.Windows.Controls;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Project;
using TeldaVan.Core.LocalDb;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.RelatedDataSync
{
    public class RdsColumnAliasDef
    {
        [XmlElem]
        public string TableName { get; set; }
        [XmlElem]
        public string ColumnName { get; set; }
        [XmlElem]
        public string ColumnAlias { get; set; }
    }
}
