/*
 * Wraps table, view and portable-view columns as tree items that report type, nullability,
 * ordinal, icon and a reference to a primary-key column. References are resolved in two layers: an
 * artificial reference stored in DatabaseProject overrides the native foreign key read from the
 * database structure. SelectedReference reads and writes that override through a cached list of
 * chooser items. Table columns also manage the table's info column through popup menu commands and
 * emit CREATE, DROP and RENAME SQL templates. Query columns map back to an underlying table
 * column, when one is found, to borrow its length, foreign key and key icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Relations;
using TeldaVan.Core.TreeModel;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.AppObjects
{
    /// <summary>
    /// Subclasses supply the native foreign-key target and the owning table-like object, while this
    /// class puts the project's artificial references on top of them.
    /// </summary>
    public abstract class ColumnAppObject : ColumnOrParamAppObject
    {
        public string ColumnName
        {
            get { return ColumnOrParamName; }
        }
	    public abstract TableDataAppObject TableDataAppObject { get; }

        /// <summary>
        /// Returns null when the connection has no current factor class set; otherwise that set
        /// chooses the class for this column.
        /// </summary>
        public ColumnFactorClass FactorClass
        {
            get
            {
                if (DatabaseConnection.CurrentColumnFactorClassSet == null)
                    return null;

                return DatabaseConnection.CurrentColumnFactorClassSet.GetFactorClass(this);
            }
        }
        
        /// <summary>
        /// Built on first access from the structure current at that moment and kept for the
        /// lifetime of this object.
        /// </summary>
        private List<ReferenceChooseItem> _referenceChooserItems;

        public ArtificialReference GetArtificialReference()
        {
            return DatabaseProject.Instance.FindArtificialReference(this);
        }
        /// <summary>
        /// An artificial reference wins even when its PkColumn is null, which stands for an
        /// explicit "no reference", so null is returned then instead of falling back to the native
        /// foreign key. The native reference is used only when no artificial one exists.
        /// </summary>
        public ColumnAppObject GetReference()
        {
            var aref = GetArtificialReference();
            if (aref != null)
                return aref.PkColumn;
            return GetNativeReference();
        }

        /// <summary>
        /// Uses the same precedence as GetReference, but an explicit "no reference" override gives
        /// the text "none", while having no reference at all gives null. Example: no override and a
        /// native key to column Id of a table displayed as Orders gives "Orders.Id".
        /// </summary>
        public override string ReferenceText
        {
            get
            {
                var reference = GetArtificialReference();
                if (reference != null)
                {
                    var pkColumn = reference.PkColumn;
                    if (pkColumn == null)
                        return "none";
                    return String.Format("{0}.{1}", pkColumn.TableDataAppObject.DisplayName, pkColumn.ColumnName);
                }

                var refGlob = GetNativeReference();
                if (refGlob != null)
                {
                    return String.Format("{0}.{1}", refGlob.TableDataAppObject.DisplayName, refGlob.ColumnName);
                }
                return null;                                
            }
        }        

        /// <summary>
        /// Also true for an explicit "none" override, because that is stored as an artificial
        /// reference with a null PkColumn.
        /// </summary>
        public bool HasArtificialReference
        {
            get { return GetArtificialReference() != null; }
        }

        public abstract ColumnAppObject GetNativeReference();
        
        /// <summary>
        /// Order of items: the reset item, then the none item, then one item per primary-key column
        /// of every table in the current structure, each wrapped in a new TableColumnAppObject.
        /// Tables without a primary key add nothing.
        /// </summary>
        public List<ReferenceChooseItem> ReferenceChooserItems
        {
            get
            {
                if (_referenceChooserItems == null)
                {
                    _referenceChooserItems = new List<ReferenceChooseItem>();
                    _referenceChooserItems.Add(new ReferenceChooseItem() { IsResetNative = true});
                    _referenceChooserItems.Add(new ReferenceChooseItem() { IsNoReference = true});
                    foreach (var tbl in DatabaseConnection.CurrentStructure.Tables)
                    {
                        if (tbl.PrimaryKey != null)
                        {
                            foreach (var col in tbl.PrimaryKey.Columns)
                            {
                                _referenceChooserItems.Add(new ReferenceChooseItem() { Column = new TableColumnAppObject(col.RefColumn) });
                            }
                        }
                    }

                }
                
                return _referenceChooserItems;
            }
        }

        /// <summary>
        /// Maps the stored override to an item: no override gives the reset item, a null PkColumn
        /// gives the none item, otherwise the item whose Column equals aref.PkColumn under ==.
        /// FirstOrDefault returns null when no item matches.
        /// </summary>
        public ReferenceChooseItem SelectedReference
        {
            get
            {
                var aref = GetArtificialReference();
                if (aref == null)
                    return ReferenceChooserItems.First(i => i.IsResetNative);
                if (aref.PkColumn == null)
                    return ReferenceChooserItems.First(i => i.IsNoReference);

                return ReferenceChooserItems.FirstOrDefault(i => i.Column == aref.PkColumn);
            }
            // A null value is ignored and changes nothing. Reset removes the override so the
            // native foreign key applies again; none stores an override with a null column; any
            // other item stores its column as the override.
            set
            {
                if (value == null)
                    return;

                if (value.IsResetNative)
                {
                    DatabaseProject.Instance.RemoveArtificialReference(this);
                    return;
                }
                    
                if (value.IsNoReference)
                {
                    DatabaseProject.Instance.SetArtificialReference(this, null);
                    return;
                }
                DatabaseProject.Instance.SetArtificialReference(this, value.Column);
                    
            }
        }

        /// <summary>
        /// Base versions report false; TableColumnAppObject answers from the column's key data.
        /// </summary>
        public virtual bool IsPrimaryKey
        {
            get { return false; }
        }
        
        public virtual bool IsWholePrimaryKey
        {
            get { return false; }
        }

        public override string Image
        {
            get { return "/Images/columnsmall.png"; }
        }

        public override string ObjectType
        {
            get { return "Column"; }
        }
    }

    /// <summary>
    /// Value returns the item itself, so code that reads a Value property gets the whole item.
    /// </summary>
    public class ReferenceChooseItem
    {
        public ReferenceChooseItem Value
        {
            get { return this; }
        }
        public bool IsResetNative = false;
        public bool IsNoReference = false;
        public ColumnAppObject Column;

        /// <summary>
        /// Flags are checked before Column, so an item with both flags set shows "(reset)", and an
        /// item with no flag and no column shows null.
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (IsResetNative)
                    return "(reset)";
                if (IsNoReference)
                    return "(none)";
                if (Column != null)
                {
                    return String.Format("{0}.{1}", Column.TableDataAppObject.DisplayName, Column.DisplayName);
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Wraps a ColumnInfo from the database structure; most members read straight from it.
    /// </summary>
    public class TableColumnAppObject : ColumnAppObject
    {
        public ColumnInfo Column;

        public TableColumnAppObject(ColumnInfo column)
        {
            Column = column;
        }

        public override string ColumnOrParamName
        {
            get { return Column.Name; }
        }

        public override string OwnerName
        {
            get { return Column.OwnerTable.Name; }
        }

        public override ColumnInfo TableColumn
        {
            get { return Column; }
        }

        public override bool NotNull
        {
            get { return Column.NotNull; }
        }

        public override string TypeName
        {
            get { return Column.DataType; }
        }

        public override string LengthDisplay
        {
            get {
                return Column.LengthDisplay;
            }
        }

        /// <summary>
        /// One-based position in the owning table's column list, e.g. the third column gives 3.
        /// </summary>
        public override int Ordinal
        {
            get { return Column.OwnerTable.Columns.IndexOf(Column) + 1; }
        }
        
        
        /// <summary>
        /// Returns an empty string when there is no column; without an owner table only the column
        /// name is serialized, otherwise table name, schema and column name.
        /// </summary>
        public override string GetCoveringObjectKey()
        {
            if (Column == null)
                return "";
            if (Column.OwnerTable == null)
                return PropertySerializer.Serialize("tableColumn", "columnName", Column.Name);
            return
                PropertySerializer.Serialize("tableColumn", "tableName", Column.OwnerTable.Name, "tableSchema",
                                             Column.OwnerTable.Schema, "columnName", Column.Name);
        }
        



        /// <summary>
        /// A new TableAppObject is created on every access.
        /// </summary>
        public override TableDataAppObject TableDataAppObject
        {
            get { return new TableAppObject(Column.OwnerTable); }
        }

        /// <summary>
        /// Looks only at the first foreign key that contains this column: it finds this column's
        /// position within that key's columns and returns the referenced column at the same
        /// position. Example: a key (A, B) referencing (X, Y) gives Y for column B, at index 1.
        /// </summary>
        public override ColumnAppObject GetNativeReference()
        {
            var fkeys = Column.GetForeignKeys();
            if (fkeys.Count == 0)
                return null;

            var first = fkeys[0];
            int index = first.Columns.FindIndex(c => c.RefColumn == Column);
            return new TableColumnAppObject(first.RefColumns[index].RefColumn);            
        }

        public override bool IsPrimaryKey
        {
            get { return Column.PrimaryKey; }
        }

        /// <summary>
        /// True only for a single-column primary key whose column has this column's name. Members
        /// of a composite key get false, and Image then shows them with the composite-key icon.
        /// </summary>
        public override bool IsWholePrimaryKey
        {
            get
            {
                return Column.OwnerTable.PrimaryKey != null && Column.OwnerTable.PrimaryKey.Columns.Count == 1 &&
                       Column.OwnerTable.PrimaryKey.Columns[0].RefColumn != null &&
                       Column.OwnerTable.PrimaryKey.Columns[0].RefColumn.Name == Column.Name;
            }
        }
        
        /// <summary>
        /// Filled once by WantRepresentation and kept as first computed for the lifetime of this
        /// object.
        /// </summary>
        private bool? _isRepresentation;
        /// <summary>
        /// Compares by name with the table's representative column from DatabaseProject; a null
        /// representative gives false.
        /// </summary>
        private void WantRepresentation()
        {
            if (_isRepresentation != null)
                return;
            
            var pk = DatabaseProject.Instance.GetRepresentativeColumn(Column.OwnerTable);
            _isRepresentation = pk != null && pk.Name == Column.Name;
        }

        /// <summary>
        /// Checks run in order: computed column, auto-increment, single-column key, member of a
        /// composite key, foreign key, plain column. The first match picks the icon.
        /// </summary>
        public override string Image
        {
            get {
                WantRepresentation();
                if (TableColumn.ComputedExpression != null)
                    return "/Images/variablesmall.png";
                
                if (TableColumn.AutoIncrement)
                    return "/Images/sequencesmall.png";
                if (IsWholePrimaryKey)
                    return "/Images/primary_keysmall.png";
                if (IsPrimaryKey)
                    return "/Images/complex_keysmall.png";
                if (GetNativeReference() != null)
                    return "/Images/foreign_keysmall.png";
                return base.Image;
            }
        }
        
        /// <summary>
        /// Removes the table's override so the default info column applies again; enabled only
        /// while an override exists.
        /// </summary>
        [PopupMenu("Info column/Reset default")]
        public void ResetRepresentation()
        {
            DatabaseProject.Instance.RemoveRepesentation(new TableAppObject(Column.OwnerTable));
        }

        [PopupMenuEnabled("Info column/Reset default")]
        public bool ResetRepresentationEnabled()
        {
            return DatabaseProject.Instance.IsRepresentationOverriden(new TableAppObject(Column.OwnerTable));            
        }

        /// <summary>
        /// Stores this column as the table's representation; enabled only when it is not the
        /// representation already.
        /// </summary>
        [PopupMenu("Info column/Configure as info column", ImageName = "/Images/infosmall.png")]
        public void SetInfoColumn()
        {
            DatabaseProject.Instance.SetRepresentation(new TableAppObject(Column.OwnerTable), this);
        }

        [PopupMenuEnabled("Info column/Configure as info column")]
        public bool SetInfoColumnEnabled()
        {
            WantRepresentation();
            return !_isRepresentation.Value;                             
        }

        /// <summary>
        /// Stores a null representation for the table; enabled only when this column is the
        /// representation and no override exists, so it is the default choice.
        /// </summary>
        [PopupMenu("Info column/Remove info flag")]
        public void ClearInfo()
        {
            DatabaseProject.Instance.SetRepresentation(new TableAppObject(Column.OwnerTable), null);
        }

        [PopupMenuEnabled("Info column/Remove info flag")]
        public bool ClearEnabled()
        {
            WantRepresentation();
            return (_isRepresentation.Value && !DatabaseProject.Instance.IsRepresentationOverriden(new TableAppObject(Column.OwnerTable)));
        }

        /// <summary>
        /// Adds three templates to whatever the base class adds; CREATE is the default one.
        /// </summary>
        public override void GetPredefinedSqlTemplates(HashSet<string> templates)
        {
            base.GetPredefinedSqlTemplates(templates);
            templates.Add("CREATE");
            templates.Add("DROP");
            templates.Add("RENAME");
        }
        public override string GetDefaultPredefinedSqlTemplate()
        {
            return "CREATE";
        }

        /// <summary>
        /// An unknown template name writes nothing. RENAME passes the current name as the new name.
        /// </summary>
        public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
        {
            switch (template)
            {
                case "CREATE":
                    dmp.CreateColumn(Column);
                    dmp.EndCommand();
                    break;
                case "DROP":
                    dmp.DropColumn(Column);
                    dmp.EndCommand();
                    break;
                case "RENAME":
                    dmp.RenameColumn(Column, Column.Name);
                    dmp.EndCommand();
                    break;
            }
        }

        public override DatabaseObjectInfo DatabaseObject
        {
            get { return Column; }
        }

        public override string GetRenameSource()
        {
            return TableColumn.Name;
        }

        /// <summary>
        /// The rename goes through RenameDatabaseObject, which receives a callback that writes the
        /// RENAME command to a dumper.
        /// </summary>
        public override void DoRename(string newName)
        {
            RenameDatabaseObject(dmp => dmp.RenameColumn(TableColumn, newName));
        }
        
        public override string ToString()
        {
            return TableColumn.OwnerTable.FullName + "." + TableColumn.Name;
        }
        

        /// <summary>
        /// Example: column Id, primary key, no foreign key, type INT, empty length, not null gives
        /// "Id (PK, int, not null)"; a nullable NVARCHAR with length 50 named Title gives "Title
        /// (nvarchar(50), null)".
        /// </summary>
        public override string GetTreeTitle(TreeManager manager)
        {
            List<string> sqlInfo = new List<string>();
            if (Column.PrimaryKey)
                sqlInfo.Add("PK");

            if (Column.GetForeignKeys().Any())
                sqlInfo.Add("FK");
            string typ = Column.DataType.ToLower();
            string len = Column.LengthDisplay;
            if (!String.IsNullOrEmpty(len))
                typ = typ + "(" + len + ")";
            sqlInfo.Add(typ);
            sqlInfo.Add(Column.NotNull ? "not null" : "null");

            return string.Format("{0} ({1})", Column.Name, sqlInfo.CreateDelimitedText(", "));
        }
    }

    /// <summary>
    /// Base for columns of a query result; subclasses find TableColumn through FindOriginalColumn,
    /// and it may be null, in which case length, foreign key and key icon are absent.
    /// </summary>
    public abstract class QueryColumnAppObject : ColumnAppObject
    {
        public QueryResultColumnInfo QueryColumn;
        public int ColumnIndex;
        public override bool NotNull
        {
            get { return QueryColumn.NotNull; }
        }
        public override string TypeName
        {
            get { return QueryColumn.DataType; }
        }

        public override string ColumnOrParamName
        {
            get { return QueryColumn.Name; }
        }

        public override string LengthDisplay
        {
            get { return TableColumn?.LengthDisplay; }
        }

        /// <summary>
        /// One-based from the zero-based ColumnIndex.
        /// </summary>
        public override int Ordinal
        {
            get { return ColumnIndex + 1; }
        }

        /// <summary>
        /// Wraps the found table column and asks it, so the first foreign key rule of
        /// TableColumnAppObject applies.
        /// </summary>
        public override ColumnAppObject GetNativeReference()
        {
            var tcol = TableColumn;
            if (tcol == null)
                return null;
            return new TableColumnAppObject(tcol).GetNativeReference();
        }
        
        /// <summary>
        /// Query columns never get the single-column key icon; any primary-key member gets the
        /// composite-key icon.
        /// </summary>
        public override string Image
        {
            get
            {
                var tcol = TableColumn;
                if (tcol != null && tcol.PrimaryKey)
                    return "/Images/complex_keysmall.png";
                if (GetNativeReference() != null)
                    return "/Images/foreign_keysmall.png";
                return base.Image;
            }
        }    
    }
    /// <summary>
    /// The constructor reads the result column at columnIndex from the view's QueryInfo.
    /// TableColumn resolves against the current structure using the view's full name on every
    /// access.
    /// </summary>
    public class ViewColumnAppObject : QueryColumnAppObject
    {
        public ViewAppObject View;

        public ViewColumnAppObject(ViewAppObject view, int columnIndex)
        {
            View = view;
            ColumnIndex = columnIndex;
            QueryColumn = View.View.QueryInfo.Columns[ColumnIndex];
        }

        public override ColumnInfo TableColumn
        {
            get { return QueryColumn.FindOriginalColumn(DatabaseConnection.CurrentStructure, View.View.FullName); }
        }

        public override string OwnerName
        {
            get { return View.View.Name; }
        }

        /// <summary>
        /// Example: column Total based on Orders.Amount, type decimal, nullable gives "Total
        /// (Orders.Amount, decimal, null)". The type is not lowercased here, unlike table columns.
        /// </summary>
        public override string GetTreeTitle(TreeManager manager)
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(ColumnName);
            builder.Append(" (");
            
            if (QueryColumn.BaseTableName != null)
                builder.AppendFormat("{0}.{1}, ", QueryColumn.BaseTableName, QueryColumn.BaseColumnName);
            builder.Append(QueryColumn.DataType);
            builder.Append(", ");
            builder.Append(QueryColumn.NotNull ? "not null" : "null");
            builder.Append(")");
            return builder.ToString();
        }
        
        /// <summary>
        /// Keyed by view name, schema and the column name at ColumnIndex.
        /// </summary>
        public override string GetCoveringObjectKey()
        {
            return PropertySerializer.Serialize("viewColumn", 
                "viewName", View.View.Name,
                "viewSchema", View.View.Schema, 
                "columnName", View.View.QueryInfo.Columns[ColumnIndex].Name
                );
        }

        public override TableDataAppObject TableDataAppObject
        {
            get { return View; }
        }
    }

    /// <summary>
    /// The original column is looked up without an owner name, and the covering key stores the
    /// column index instead of the column name.
    /// </summary>
    public class PortableViewColumnAppObject : QueryColumnAppObject
    {
        public PortableViewAppObject PortableView;

        public PortableViewColumnAppObject(PortableViewAppObject view, int columnIndex)
        {
            PortableView = view;
            ColumnIndex = columnIndex;
            QueryColumn = PortableView.ResultInfo.Columns[ColumnIndex];
        }

        public override ColumnInfo TableColumn
        {
            get { return QueryColumn.FindOriginalColumn(DatabaseConnection.CurrentStructure, (NameWithSchema)null); }
        }

        public override string OwnerName
        {
            get { return PortableView.Name; }
        }

        public override string GetCoveringObjectKey()
        {
            return PropertySerializer.Serialize("portableViewColumn",
                "portableViewName", PortableView.Item.Name,
                "columnIndex", ColumnIndex.ToString());
        }

        public override TableDataAppObject TableDataAppObject
        {
            get { return PortableView; }
        }
    }
}
