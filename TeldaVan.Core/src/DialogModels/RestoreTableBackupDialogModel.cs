/*
 * Builds the SQL script that restores a table from its backup copy and keeps a live preview of it.
 * The constructor lists the columns found in both tables, sets up the aliased sources basetbl and
 * baktbl, and renders the preview. After that, every change to a column check or to the IsInsert,
 * IsDelete or IsUpdate flag calls ChangedSql, which rebuilds all three commands and reprints the
 * script. The script inserts backup rows whose key is missing from the base table, then deletes
 * base rows whose key is missing from the backup, then updates the checked columns of rows matched
 * by key. OpenSql sends the same script to a new SQL window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Project;
using System.Windows.Input;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.AbstractDb;
using ICSharpCode.AvalonEdit.Document;

namespace TeldaVan.Core.DialogModels
{
    public class RestoreTableBackupDialogModel: ViewModelBase
    {
        TableInfo _baseTable;
        TableInfo _backupTable;

        /// <summary>
        /// These aliased sources are shared by every generated command, and the key conditions
        /// compare basetbl and baktbl column by column.
        /// </summary>
        DmlfSource _basetbl;
        DmlfSource _baktbl;

        public ICommand OpenSqlCommand { get; private set; }
        public ICommand CheckAllColumnsCommand { get; private set; }
        public ICommand UncheckAllColumnsCommand { get; private set; }

        public TextDocument SqlPreviewDocument { get; private set; } = new TextDocument();
        bool _isUpdate = true;
        bool _isDelete = true;
        bool _isInsert = true;

        public List<RestoreColumnModel> Columns { get; private set; } = new List<RestoreColumnModel>();

        public RestoreTableBackupDialogModel(TableInfo baseTable, TableInfo backupTable)
        {
            _baseTable = baseTable;
            _backupTable = backupTable;

            OpenSqlCommand = new RelayCommand(x => { OpenSql(); });
            CheckAllColumnsCommand = new RelayCommand(x => { CheckAllColumns(); });
            UncheckAllColumnsCommand = new RelayCommand(x => { UncheckAllColumns(); });

            // Only columns whose names match exactly in both tables are offered; columns that
            // exist in only one of the two tables are ignored.
            foreach (var col in baseTable.Columns)
            {
                if (backupTable.Columns.Any(x => x.Name == col.Name))
                {
                    Columns.Add(new RestoreColumnModel(this, col.Name, col.PrimaryKey));
                }
            }
            _basetbl = new DmlfSource() { TableOrView = _baseTable.FullName, Alias = "basetbl" };
            _baktbl = new DmlfSource() { TableOrView = _backupTable.FullName, Alias = "baktbl" };

            // Columns must be filled before this first render, because no setter has run yet to
            // trigger one.
            ChangedSql();
        }

        /// <summary>
        /// Key columns are skipped and stay unchecked. Each change goes through the IsChecked
        /// setter, so the preview is regenerated once per changed column.
        /// </summary>
        void UncheckAllColumns()
        {
            foreach (var item in Columns)
            {
                if (!item.IsPrimaryKey)
                    item.IsChecked = false;
            }
        }

        void CheckAllColumns()
        {
            foreach (var item in Columns)
            {
                if (!item.IsPrimaryKey)
                    item.IsChecked = true;
            }
        }


        /// <summary>
        /// Opens the script as generated at this moment in a new SQL window.
        /// </summary>
        void OpenSql()
        {
            MainWindow.MainWindowModel.Instance.NewSqlWindow(
                GenerateSql(), null, false, null, true, false);
        }

        public bool IsUpdate
        {
            get
            {
                return _isUpdate;
            }
            set
            {
                _isUpdate = value;
                NotifyChanged("IsUpdate");
                ChangedSql();
            }
        }
        public bool IsDelete
        {
            get
            {
                return _isDelete;
            }
            set
            {
                _isDelete = value;
                NotifyChanged("IsDelete");
                ChangedSql();
            }
        }
        public bool IsInsert
        {
            get
            {
                return _isInsert;
            }
            set
            {
                _isInsert = value;
                NotifyChanged("IsInsert");
                ChangedSql();
            }
        }

        /// <summary>
        /// The INSERT ... SELECT copies every shared column, checked or not, from baktbl into the
        /// base table. It takes only rows for which no base row has equal values in all primary key
        /// columns (NOT EXISTS).
        /// </summary>
        DmlfInsertSelect CreateInsert()
        {
            var cmd = new DmlfInsertSelect();
            cmd.TargetTable = _baseTable.FullName;
            cmd.Select = new DmlfSelect();
            foreach(var col in Columns)
            {
                cmd.TargetColumns.Add(col.Name);
                cmd.Select.Columns.Add(DmlfResultField.BuildFromColumn(col.Name, _baktbl));
            }
            cmd.Select.SingleFrom.Source = _baktbl;

            var notExistSelect = new DmlfSelect();
            notExistSelect.SingleFrom.Source = _basetbl;
            notExistSelect.SelectAll = true;
            AddPkCondition(notExistSelect);

            var notExist = new DmlfNotExistCondition();
            notExist.Select = notExistSelect;

            cmd.Select.AddAndCondition(notExist);
            return cmd;
        }

        /// <summary>
        /// Deletes base rows for which no backup row has equal key values.
        /// </summary>
        DmlfDelete CreateDelete()
        {
            var cmd = new DmlfDelete();
            cmd.DeleteTarget = _basetbl;
            cmd.SingleFrom.Source = _basetbl;

            var notExistSelect = new DmlfSelect();
            notExistSelect.SingleFrom.Source = _baktbl;
            notExistSelect.SelectAll = true;
            AddPkCondition(notExistSelect);

            var notExist = new DmlfNotExistCondition();
            notExist.Select = notExistSelect;
            cmd.AddAndCondition(notExist);
            return cmd;
        }

        /// <summary>
        /// Inner-joins base to backup on all key columns and assigns each checked column its value
        /// from baktbl.
        /// </summary>
        DmlfUpdate CreateUpdate()
        {
            var cmd = new DmlfUpdate();
            cmd.UpdateTarget = _basetbl;
            cmd.SingleFrom.Source = _basetbl;
            var rel = new DmlfRelation();
            rel.JoinType = DmlfJoinType.Inner;
            rel.Reference = _baktbl;
            AddPkCondition(x => rel.Conditions.Add(x));
            cmd.SingleFrom.Relations.Add(rel);

            foreach (var col in Columns.Where(x => x.IsChecked))
            {
                cmd.Columns.Add(new DmlfUpdateField()
                {
                    TargetColumn = col.Name,
                    Expr = new DmlfColumnRefExpression() { Column=new DmlfColumnRef() { ColumnName=col.Name, Source = _baktbl } }
                });
            }

            return cmd;
        }

        /// <summary>
        /// All three commands are built every time, but only those whose flag is set are written,
        /// each closed with EndCommand, in the order insert, delete, update.
        /// </summary>
        public string GenerateSql()
        {
            var insert = CreateInsert();
            var delete = CreateDelete();
            var update = CreateUpdate();
            return DatabaseConnection.GenerateCurrentScript(dmp =>
            {
                if (IsInsert)
                {
                    // When the first key column auto-increments, identity insert is switched on
                    // around the INSERT so the backup key values can be written, then switched off
                    // again. Reading Columns[0] expects the base table to have at least one
                    // primary key column.
                    if (_baseTable.PrimaryKey.Columns[0].RefColumn.AutoIncrement)
                    {
                        dmp.AllowIdentityInsert(_baseTable.FullName, true);
                    }
                    insert.GenSql(dmp);
                    dmp.EndCommand();
                    if (_baseTable.PrimaryKey.Columns[0].RefColumn.AutoIncrement)
                    {
                        dmp.AllowIdentityInsert(_baseTable.FullName, false);
                    }
                }
                if (IsDelete)
                {
                    delete.GenSql(dmp);
                    dmp.EndCommand();
                }
                if (IsUpdate)
                {
                    update.GenSql(dmp);
                    dmp.EndCommand();
                }
            });
        }

        /// <summary>
        /// Adds one equality per primary key column through the callback, using the base table's
        /// key column name on both sides. For a key (A, B) this gives basetbl.A = baktbl.A and
        /// basetbl.B = baktbl.B.
        /// </summary>
        void AddPkCondition(Action<DmlfConditionBase> addCondFunc)
        {
            foreach (var pkcol in _baseTable.PrimaryKey.Columns)
            {
                addCondFunc(
                    new DmlfEqualCondition()
                    {
                        LeftExpr = new DmlfColumnRefExpression() { Column = new DmlfColumnRef() { Source = _basetbl, ColumnName = pkcol.RefColumnName } },
                        RightExpr = new DmlfColumnRefExpression() { Column = new DmlfColumnRef() { Source = _baktbl, ColumnName = pkcol.RefColumnName } }
                    });
            }
        }

        /// <summary>
        /// This overload ANDs each key equality into a command's WHERE and serves the NOT EXISTS
        /// subqueries. CreateUpdate instead passes a callback that adds to the join conditions.
        /// </summary>
        void AddPkCondition(DmlfCommandBase select)
        {
            AddPkCondition(x => select.AddAndCondition(x));
        }

        /// <summary>
        /// Called by the setters here and by RestoreColumnModel.IsChecked; it replaces the whole
        /// preview text.
        /// </summary>
        public void ChangedSql()
        {
            SqlPreviewDocument.Text = GenerateSql();
        }
    }
}
