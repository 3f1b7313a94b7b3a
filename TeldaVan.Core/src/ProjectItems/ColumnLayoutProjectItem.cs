/*
 * Stores a saved column layout for one table data view in the project, as three lists of column
 * names plus a display name and flags. XmlCollection and XmlElem mark the members that are
 * persisted. Reset empties the lists and writes the item back through the shared project instance.
 */
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.ProjectItems
{
    public class ColumnLayoutProjectItem : ProjectItemBase
    {
        /// <summary>
        /// All three lists start empty rather than null, so Reset and callers can use Any, Clear
        /// and Add without null checks.
        /// </summary>
        public ColumnLayoutProjectItem(DatabaseProject project) : base(project)
        {
            IncludedColumns = new List<string>();
            ExcludedColumns = new List<string>();
            OrderedColumns = new List<string>();
        }

        [XmlCollection(typeof(string))]
        public List<string> IncludedColumns { get; set; }

        [XmlCollection(typeof(string))]
        public List<string> ExcludedColumns { get; set; }

        [XmlCollection(typeof(string))]
        public List<string> OrderedColumns { get; set; }

        [XmlElem]
        public string TableDataViewName { get; set; }

        [XmlElem]
        public string DisplayName { get; set; }

        [XmlElem]
        public bool DisableAutomaticJoins { get; set; }

        [XmlElem]
        public bool IsDefault { get; set; }

        public override string Extension
        {
            get
            {
                return "clay";
            }
        }

        /// <summary>
        /// The item's name is built from the view name and the display name, so two layouts for the
        /// same view differ by DisplayName.
        /// </summary>
        public override object[] GetNameComponents()
        {
            return new object[] { TableDataViewName, DisplayName };
        }

        /// <summary>
        /// The item is saved only when at least one list had entries, so resetting an empty layout
        /// writes nothing. It saves through DatabaseProject.Instance, not through the project
        /// passed to the constructor.
        /// </summary>
        public void Reset()
        {
            if (IncludedColumns.Any() || ExcludedColumns.Any() || OrderedColumns.Any())
            {
                IncludedColumns.Clear();
                ExcludedColumns.Clear();
                OrderedColumns.Clear();
                DatabaseProject.Instance.SaveProjectItem(this);
            }
        }
    }
}
