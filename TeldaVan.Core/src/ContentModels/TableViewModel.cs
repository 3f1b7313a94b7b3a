/*
 * Document view model for a database table's data, identified by the table's schema-qualified
 * name. Setting TableName also sets BaseTableName. Redisplay looks the table up by that name in
 * the connection's structure and replaces both Table and Display, or clears both when no table is
 * found. The icon, the app object and the structure all depend on whether Table and Display are
 * set. Once added to documents, the view becomes the primary client of its own new change-set
 * model.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.MainWindow;


namespace TeldaVan.Core.ContentModels
{
    public class TableViewModel : TableDataViewModelBase
    {
        public TableInfo Table { get; set; }

        NameWithSchema _tableName;

        /// <summary>
        /// Marked for XML persistence; the parameterless constructor leaves Table null, so after
        /// loading, Redisplay must find the table again from this name.
        /// </summary>
        [XmlElem]
        public NameWithSchema TableName 
        {
            get { return _tableName; }
            set { _tableName = value; BaseTableName=value; }
        }

        public TableViewModel(TableInfo table, DatabaseConnectionBase connection)
            : base(connection)
        {
            Table = table;
            // Goes through the setter, so BaseTableName is set before Redisplay runs.
            TableName = table.FullName;
            Redisplay();
        }

        public TableViewModel()
            : base(null)
        {
        }

        public override string HeaderText
        {
            get { return TableName.ToString(); }
        }

        public override string Image
        {
            get
            {
                // A cross icon marks a table that was not found while the document should still be
                // visible.
                if (Display == null && DocumentShouldBeVisible)
                {
                    return "/Images/table_cross_small.png";
                }
                if (Display != null && Display.HasColumnChanges)
                {
                    return "/Images/tablesmall_changed.png";
                }
                return "/Images/tablesmall.png";
            }
        }

        public override TableInfo Structure
        {
            get
            {
                return Table;
            }
        }

        public override string GetShortName()
        {
            return TableName.Name;
        }

        public override string GetContentKey(bool includeConnection)
        {
            return CreateContentKey(includeConnection, "table", "name", TableName.Name, "schema", TableName.Schema);
        }

        TableInfo FindTable()
        {
            TableInfo found = null; 

            if (DataConnection != null && DataConnection.Structure != null)
            {
                // Returns null when there is no connection or its structure is not loaded, and
                // Redisplay treats that the same as a missing table.
                found =  DataConnection.Structure.FindTableLike(TableName.Schema, TableName.Name);
            }
            return found;
        }

        public override void Redisplay()
        {
            TableInfo t = FindTable();
            if (t == null)
            {
                Table = null;
                Display = null;
                return;
            }

            Table = t;
            // With DisableColumnLayouts set, a new empty layout item is used instead of the main
            // window's stored layout.
            Display = new TableDataDisplay(t, 
                DisableColumnLayouts ? new ColumnLayoutProjectItem(null) : MainWindowModel.Instance.GetNotNullColumnLayout(this), 
                DataConnection.LinkedInfo, 
                DataConnection);
        }

        public override AppObject AssociatedAppObject
        {
            get
            {
                // A new app object is built on each read, and the connection item is attached only
                // when the connection is a DatabaseConnection.
                if (Table == null)
                    return null;
                TableAppObject table = new TableAppObject(Table);
                DatabaseConnection conn = DataConnection as DatabaseConnection;
                if (conn != null)
                    table.Connection = conn.Item;
                return table;
            }
        }

        public override string ToolTipText
        {
            get
            {
                return StringTool.JoinLines("Table " + TableName, DatabaseToolTipText);
            }
        }

        public override void AddedToDocuments()
        {
            base.AddedToDocuments();
            // Each table document gets its own change-set model and is marked as its primary
            // client.
            IsPrimaryChangeSetClient = true;
            ChangeSetClient = new ChangeSet.ChangeSetClientModel();
        }


    }
}
