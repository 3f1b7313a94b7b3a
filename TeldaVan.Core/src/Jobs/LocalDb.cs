/*
 * Checkbox rows for choosing local databases and tables. Each row keeps no checked state of its
 * own and forwards reads and writes of it to the owning LocalDbTablespace.
 */
using TeldaVan.Core.Jobs;
using System.IO;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Jobs
{
    public class LocalDbDatabaseChooserItem
    {
        LocalDbTablespace _parent;
        string _name;

        public LocalDbDatabaseChooserItem(LocalDbTablespace parent, string name)
        {
            _parent = parent;
            // Directory and extension are dropped, e.g. "C:\proj\sales.locdb" becomes "sales", the
            // form in which the tablespace keys database selections.
            _name = Path.GetFileNameWithoutExtension(name);
        }

        public bool IsCheckedDatabase
        {
            get { return _parent.IsCheckedDatabase(_name); }
            // Setting starts the tablespace's asynchronous CheckDatabase, which may still be
            // loading tables when the setter returns.
            set { _parent.CheckDatabase(_name, value); }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }
    }

    public class LocalDbTableChooserItem
    {
        LocalDbTablespace _parent;
        string _dbName;
        string _tableName;

        public LocalDbTableChooserItem(LocalDbTablespace parent, string dbName, string tableName)
        {
            _parent = parent;
            _dbName = dbName;
            _tableName = tableName;
        }

        public bool IsCheckedTable
        {
            get { return _parent.IsCheckedTable(_dbName, _tableName); }
            set { _parent.CheckTable(_dbName, _tableName, value); }
        }
        
        public string Name
        {
            // The "db.table" form is the key the tablespace stores in SelectedTables.
            get { return _dbName + "." + _tableName; }
        }
    }
}
