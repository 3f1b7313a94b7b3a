using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DesignerTools;

namespace TeldaVan.Core.RelatedDataSync
{
    /// <summary>
    /// The designer of related synchronization: target tables and the references between them.
    /// Every change of tables or references marks the step modified.
    /// </summary>
    public class RdsMappingViewModel : DesignerViewModelBase
    {
        bool _isLoading;
        RdsMappingReference _selectedReference;

        public RelatedDataSyncStep DataSync { get; private set; }

        public RdsMappingViewModel(RelatedDataSyncStep dataSync)
        {
            DataSync = dataSync;
        }

        public List<RdsMappingTable> Tables
        {
            get { return Items.OfType<RdsMappingTable>().ToList(); }
        }

        public List<RdsMappingReference> References
        {
            get { return Items.OfType<RdsMappingReference>().ToList(); }
        }

        public RdsMappingReference SelectedReference
        {
            get { return _selectedReference; }
            set
            {
                _selectedReference = value;
                HightlightReference(value);
                NotifyChanged("SelectedReference");
            }
        }

        /// <summary>
        /// An alias is acceptable when no table of the designer has it as its name or alias.
        /// </summary>
        public bool AcceptableAlias(string alias)
        {
            return !Tables.Any(x => string.Equals(x.UniqueName, alias, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds the tables as sync targets; a table already present gets an alias, e.g. Orders2.
        /// With a point, the new boxes are put there in a cascade; otherwise the view places them.
        /// </summary>
        public override void AddTables(IEnumerable<TableDataAppObject> tables, Point? pt = null)
        {
            var added = new List<DesignerTableBase>();
            foreach (var obj in tables.OfType<TableAppObject>())
            {
                var tbl = new RdsMappingTable(this);
                tbl.FullName = obj.FullName;
                if (!AcceptableAlias(tbl.FullName.ToString()))
                {
                    int i = 2;
                    while (!AcceptableAlias(tbl.FullName.Name + i))
                        i++;
                    tbl.TableAlias = tbl.FullName.Name + i;
                }
                if (pt != null)
                {
                    tbl.Left = pt.Value.X + 20 * added.Count;
                    tbl.Top = pt.Value.Y + 20 * added.Count;
                }
                tbl.FillFromDatabase();
                Items.Add(tbl);
                added.Add(tbl);
            }
            if (pt == null)
                PlaceAddedTables(added);
        }

        /// <summary>
        /// A column dropped on another makes a reference from the dragged column's table to the
        /// target column's table, or adds the pair to an existing reference between them.
        /// </summary>
        public override void AddReferenceBase(DesignerColumnBase col1, DesignerColumnBase col2)
        {
            var c1 = col1 as RdsMappingColumn;
            var c2 = col2 as RdsMappingColumn;
            if (c1 == null || c2 == null || c1.Table == c2.Table)
                return;
            var fk = References.FirstOrDefault(x => x.Table1 == c1.Table && x.Table2 == c2.Table);
            if (fk == null)
            {
                fk = new RdsMappingReference(this) { Table1 = c1.Table, Table2 = c2.Table };
                Items.Add(fk);
            }
            fk.Columns.Add(new RdsMappingReferenceColumnPair(fk, c1, c2));
            DataSync.Modify();
        }

        public override void OnReferenceClick(DesignerReferenceBase fk)
        {
            SelectedReference = fk as RdsMappingReference;
        }

        public override void OnDiagramClick()
        {
            SelectedReference = null;
        }

        protected override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (!_isLoading && DataSync != null)
                DataSync.Modify();
        }

        public override void LoadFromXml(XmlElement xml)
        {
            _isLoading = true;
            try
            {
                base.LoadFromXml(xml);
            }
            finally
            {
                _isLoading = false;
            }
        }

        protected override DesignerTableBase CreateTable()
        {
            return new RdsMappingTable(this);
        }

        protected override DesignerReferenceBase CreateReference()
        {
            return new RdsMappingReference(this);
        }
    }
}
