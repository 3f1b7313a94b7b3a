using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DesignerTools;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Diagrams
{
    /// <summary>
    /// The drawing surface of a diagram: table boxes of the database and the foreign keys between
    /// them (plus links the user draws by dragging one column onto another).
    /// </summary>
    public class DiagramDesignerModel : DesignerViewModelBase
    {
        public DiagramViewModel Owner { get; private set; }

        public DiagramDesignerModel(DiagramViewModel owner)
        {
            Owner = owner;
        }

        public List<DiagramTable> Tables
        {
            get { return TablesBase.OfType<DiagramTable>().ToList(); }
        }

        public DiagramTable FindTable(NameWithSchema name)
        {
            return Tables.FirstOrDefault(x => x.Table != null && x.Table.FullName == name);
        }

        protected override void OnItemsChanged()
        {
            base.OnItemsChanged();
            Owner.Modify();
        }

        /// <summary>
        /// Tables already in the diagram are skipped. With a point, the new boxes are put there in
        /// a cascade; otherwise the view places them.
        /// </summary>
        public List<DiagramTable> AddTableInfos(IEnumerable<TableInfo> tables, Point? pt)
        {
            var added = new List<DiagramTable>();
            foreach (var info in tables.Where(x => x != null))
            {
                if (FindTable(info.FullName) != null)
                    continue;
                var table = new DiagramTable(this, info);
                if (pt.HasValue)
                {
                    table.Left = pt.Value.X + 20 * added.Count;
                    table.Top = pt.Value.Y + 20 * added.Count;
                }
                added.Add(table);
                Items.Add(table);
            }
            AddForeignKeys();
            if (!pt.HasValue)
                PlaceAddedTables(added.Cast<DesignerTableBase>().ToList());
            return added;
        }

        public override void AddTables(IEnumerable<TableDataAppObject> tables, Point? pt = null)
        {
            AddTableInfos(tables.OfType<TableAppObject>().Select(x => x.Table), pt);
        }

        /// <summary>
        /// Draws every foreign key whose both tables are in the diagram and that is not drawn yet.
        /// </summary>
        public void AddForeignKeys()
        {
            foreach (var table in Tables.Where(x => x.Table != null))
            {
                foreach (ForeignKeyInfo fk in table.Table.ForeignKeys)
                {
                    var refTable = FindTable(fk.RefTableFullName);
                    if (refTable == null || ReferencesBase.OfType<DiagramReference>().Any(x => x.TableBase1 == table && x.ConstraintName == fk.ConstraintName))
                        continue;
                    var reference = new DiagramReference(this) { TableBase1 = table, TableBase2 = refTable, ConstraintName = fk.ConstraintName };
                    for (int i = 0; i < fk.Columns.Count && i < fk.RefColumns.Count; i++)
                        reference.AddColumns(fk.Columns[i].Name, fk.RefColumns[i].Name);
                    Items.Add(reference);
                }
            }
        }

        public override void AddReferenceBase(DesignerColumnBase col1, DesignerColumnBase col2)
        {
            if (col1.TableBase == col2.TableBase)
                return;
            var reference = new DiagramReference(this) { TableBase1 = col1.TableBase, TableBase2 = col2.TableBase };
            reference.AddColumns(col1.ColumnName, col2.ColumnName);
            Items.Add(reference);
        }

        protected override DesignerTableBase CreateTable()
        {
            return new DiagramTable(this, null);
        }

        protected override DesignerReferenceBase CreateReference()
        {
            return new DiagramReference(this);
        }
    }

    /// <summary>
    /// A table box of a diagram; saved by its full name and found again in the structure on load.
    /// </summary>
    public class DiagramTable : DesignerTableBase
    {
        readonly DiagramDesignerModel _designer;
        List<DesignerColumnBase> _columns = new List<DesignerColumnBase>();

        public TableInfo Table { get; private set; }

        public DiagramTable(DiagramDesignerModel designer, TableInfo table)
        {
            _designer = designer;
            Table = table;
            if (table != null)
            {
                _tableName = table.FullName.ToString();
                FillFromDatabase();
            }
        }

        string _tableName;

        [XmlElem]
        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }

        public override void FillFromDatabase()
        {
            var db = _designer.Owner.Structure;
            if (Table == null && db != null && _tableName != null)
                Table = db.FindTableLike(_tableName);
            _columns = Table == null ? new List<DesignerColumnBase>() : Table.Columns.Select(x => (DesignerColumnBase)new DiagramColumn(this, x)).ToList();
            NotifyChanged("ColumnsBase");
        }

        public override List<DesignerColumnBase> ColumnsBase
        {
            get { return _columns; }
        }

        public override DesignerViewModelBase DesignerBase
        {
            get { return _designer; }
        }

        public override string UniqueName
        {
            get { return _tableName; }
        }

        public override void Modify()
        {
            _designer.Owner.Modify();
        }
    }

    /// <summary>
    /// A column row of a diagram table box.
    /// </summary>
    public class DiagramColumn : DesignerColumnBase
    {
        readonly DiagramTable _table;

        public ColumnInfo Column { get; private set; }

        public DiagramColumn(DiagramTable table, ColumnInfo column)
        {
            _table = table;
            Column = column;
        }

        public override string ColumnName
        {
            get { return Column.Name; }
        }

        public override DesignerTableBase TableBase
        {
            get { return _table; }
        }
    }

    /// <summary>
    /// A line between two table boxes: a foreign key (ConstraintName set) or a link the user drew.
    /// Its column pairs are saved as "a=b;c=d".
    /// </summary>
    public class DiagramReference : DesignerReferenceBase
    {
        readonly DiagramDesignerModel _designer;
        List<Tuple<string, string>> _columnNames = new List<Tuple<string, string>>();

        public DiagramReference(DiagramDesignerModel designer)
        {
            _designer = designer;
        }

        [XmlElem]
        public string ConstraintName { get; set; }

        public override DesignerTableBase TableBase1 { get; set; }
        public override DesignerTableBase TableBase2 { get; set; }

        public override DesignerViewModelBase DesignerBase
        {
            get { return _designer; }
        }

        public void AddColumns(string column1, string column2)
        {
            _columnNames.Add(Tuple.Create(column1, column2));
        }

        [XmlElem]
        public string ColumnPairs
        {
            get { return _columnNames.Select(x => x.Item1 + "=" + x.Item2).CreateDelimitedText(";"); }
            set
            {
                _columnNames = (value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=')).Where(x => x.Length == 2).Select(x => Tuple.Create(x[0], x[1])).ToList();
            }
        }

        /// <summary>
        /// Column pairs resolved in the two boxes on each read, so boxes filled later (when the
        /// structure loads) are found; a side whose column is gone is null.
        /// </summary>
        public override List<DesignerReferenceColumnBase> ColumnsBase
        {
            get
            {
                if (TableBase1 == null || TableBase2 == null)
                    return new List<DesignerReferenceColumnBase>();
                return _columnNames.Select(pair => (DesignerReferenceColumnBase)new DiagramReferenceColumn(TableBase1.ColumnsBase.FirstOrDefault(x => x.ColumnName == pair.Item1),
                    TableBase2.ColumnsBase.FirstOrDefault(x => x.ColumnName == pair.Item2))).ToList();
            }
        }
    }

    /// <summary>
    /// One linked column pair of a diagram reference.
    /// </summary>
    public class DiagramReferenceColumn : DesignerReferenceColumnBase
    {
        readonly DesignerColumnBase _column1, _column2;

        public DiagramReferenceColumn(DesignerColumnBase column1, DesignerColumnBase column2)
        {
            _column1 = column1;
            _column2 = column2;
        }

        public override DesignerColumnBase ColumnBase1
        {
            get { return _column1; }
        }

        public override DesignerColumnBase ColumnBase2
        {
            get { return _column2; }
        }
    }
}
