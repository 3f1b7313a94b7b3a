/*
 * Turns a client-side change set of pending updates, deletes and inserts into compiled entries
 * that can be matched against result rows, and records new edits back into that change set.
 * Recompile must run first with the result columns, database structure and dialect factory. Until
 * then ColumnInfos and Db are null. Edit methods such as UpdateValue, DeleteRow and the batch
 * variants work out a row key from the primary key, a dialect row id or all comparable columns.
 * They write an item into ClientModel.ChangeSet, then ask ClientModel to recompile it and raise
 * its change notification. The Apply methods replay the compiled updates and deletes, and the
 * stored inserts, onto rows loaded for display.
 */
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.ChangeSet;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetCompiledModel
    {
        // metadata ------- from client model
        public ChangeSetClientModel ClientModel;

        // refreshed metadata -- from results
        public List<CdlDataColumnInfo> ColumnInfos;

        /// <summary>
        /// Database structure used to resolve result tables to real tables and their keys.
        /// FindColumnIndex reads it without a null check once ColumnInfos is set, so Recompile must
        /// supply both.
        /// </summary>
        public DatabaseInfo Db;

        /// <summary>
        /// dialect caps
        /// </summary>
        public IDatabaseFactory Factory;

        /// <summary>
        /// Compiled counterparts of the items in ClientModel.ChangeSet.Deletes and Updates, tied to
        /// their source items by reference. Recompile rebuilds them in source order, and
        /// RecompileItem replaces single entries.
        /// </summary>
        public List<ChangeSetCompiledDeleteItem> Deletes = new List<ChangeSetCompiledDeleteItem>();
        public List<ChangeSetCompiledUpdateItem> Updates = new List<ChangeSetCompiledUpdateItem>();

        #region Init

        /// <summary>
        /// Stores only the client model. ColumnInfos and Db stay null until Recompile, so key and
        /// column lookups find nothing before then.
        /// </summary>
        public ChangeSetCompiledModel(ChangeSetClientModel clientModel)
        {
            ClientModel = clientModel;
        }

        /// <summary>
        /// Replaces the metadata, then rebuilds both compiled lists from scratch, so every compiled
        /// entry is recreated against the new columns and structure.
        /// </summary>
        public void Recompile(List<CdlDataColumnInfo> columnInfos, DatabaseInfo db, IDatabaseFactory factory)
        {
            ColumnInfos = columnInfos;
            Db = db;
            Factory = factory;

            Updates.Clear();
            Deletes.Clear();


            foreach (var item in ClientModel.ChangeSet.Updates)
            {
                Updates.Add(new ChangeSetCompiledUpdateItem(this, item));
            }

            foreach (var item in ClientModel.ChangeSet.Deletes)
            {
                Deletes.Add(new ChangeSetCompiledDeleteItem(this, item));
            }
        }

        public void RecompileItem(ChangeSetUpdateItem item)
        {
            // Looks up by reference, so an item already compiled is replaced in place and keeps
            // its position, while a new item is appended at the end.
            var pos = Updates.FindIndex(x => x.Item == item);
            if (pos >= 0)
            {
                Updates[pos] = new ChangeSetCompiledUpdateItem(this, item);
            }
            else
            {
                Updates.Add(new ChangeSetCompiledUpdateItem(this, item));
            }
        }

        public void RecompileItem(ChangeSetDeleteItem item)
        {
            // Same replace-or-append rule as the update overload.
            var pos = Deletes.FindIndex(x => x.Item == item);
            if (pos >= 0)
            {
                Deletes[pos] = new ChangeSetCompiledDeleteItem(this, item);
            }
            else
            {
                Deletes.Add(new ChangeSetCompiledDeleteItem(this, item));
            }
        }

        /// <summary>
        /// Returns the result column index for a table column, or -1 when there is no metadata or
        /// no match.
        /// </summary>
        public int FindColumnIndex(NameWithSchema tableName, string columnName)
        {
            if (ColumnInfos == null)
            {
                return -1;
            }
            var exact = ColumnInfos.FindIndex(x => x.MatchTableName(tableName) && x.TableColumnName == columnName);
            if (exact >= 0)
            {
                return exact;
            }

            // if query has autojoin, there can be more tables, need to find across all otehr
            foreach (var col in ColumnInfos)
            {
                if (col.TableName == null)
                {
                    continue; // computed column
                }
                // When there is no exact match, a result column of another table counts if its
                // column has a single-column foreign key whose referenced table and column are the
                // requested ones. For example, orders.customer_id in the result stands in for
                // customers.id. Only the first such foreign key is checked.
                var tab = Db.FindTableLike(col.TableName.Schema, col.TableName.Name);
                if (tab == null)
                {
                    continue;
                }
                var fk_col = tab.FindColumn(col.TableColumnName);
                if (fk_col == null)
                {
                    continue;
                }
                var fks = fk_col.GetForeignKeys().Where(x => x.Columns.Count == 1).ToList();
                if (!fks.Any())
                {
                    continue;
                }
                var first = fks.First();
                if (first.RefTableFullName == tableName && first.RefColumns[0].RefColumnName == columnName)
                {
                    return ColumnInfos.IndexOf(col);
                }
            }
            return -1;
        }

        /// <summary>
        /// Unlike FindColumnIndex, this needs an exact table match and reads the database structure
        /// rather than the result columns. It returns null when Db is unset or the table is
        /// missing.
        /// </summary>
        public ColumnInfo FindColumnInfo(NameWithSchema table, string column)
        {
            if (Db == null)
            {
                return null;
            }
            var tab = Db.FindTable(table);
            if (tab == null)
            {
                return null;
            }
            return tab.FindColumn(column);
        }

        /// <summary>
        /// Builds the key columns that identify a row of the table, each with its result column
        /// index and name, and reports the table's full name through realTableName. It returns null
        /// when the table is unknown, when a key column is absent from the result, or when the key
        /// would be empty.
        /// </summary>
        private ChangeSetClientModel.KeyItem[] GetTableKey(NameWithSchema tableName, out NameWithSchema realTableName)
        {
            realTableName = null;
            if (tableName == null)
            {
                return null;
            }
            // FindTableLike resolves the name loosely, so realTableName can differ from tableName;
            // callers then use it as the target table.
            var tab = Db.FindTableLike(tableName.Schema, tableName.Name);
            if (tab == null)
            {
                return null;
            }
            realTableName = tab.FullName;
            var pk = tab.PrimaryKey;
            if (pk == null)
            {
                // Without a primary key, a dialect row id column present in the result for this
                // table becomes a single-column key.
                if (Factory != null && Factory.DialectCaps.RowId != null)
                {
                    var rowid = Factory.DialectCaps.RowId;
                    var pos = ColumnInfos.FindIndex(x => x.MatchTableName(tab.FullName) && x.TableColumnName == rowid
                    );
                    if (pos >= 0)
                    {
                        return new[] {new ChangeSetClientModel.KeyItem {Index = pos, Name = rowid}};
                    }
                }

                // Failing that, every comparable column forms the key, and all of them must be in
                // the result. A table with no comparable columns yields null.
                var res = tab.Columns.Where(x => DbTypeBase.IsComparable(x.CommonType)).Select(col => new ChangeSetClientModel.KeyItem
                {
                    Index = ColumnInfos.FindIndex(x => x.MatchTableName(tab.FullName) && x.TableColumnName == col.Name),
                    Name = col.Name
                }).ToList();
                if (res.Any(x => x.Index == -1))
                {
                    return null;
                }
                if (!res.Any())
                {
                    return null;
                }
                return res.ToArray();
            }

            // Primary key columns go through FindColumnIndex, so a key can be read from a joined
            // foreign key column when the table's own column is not in the result.
            var refTable = pk.Columns.Select(col => new ChangeSetClientModel.KeyItem
            {
                Name = col.RefColumnName,
                Index = FindColumnIndex(tab.FullName, col.RefColumnName)
            }).ToList();

            if (refTable.Any(x => x.Index == -1))
            {
                return null;
            }
            if (!refTable.Any())
            {
                return null;
            }
            return refTable.ToArray();
        }

        /// <summary>
        /// Keys the table that owns the edited result column. tableName ends as the resolved full
        /// name, or null when the column is computed or the table is not found. It is still set
        /// when no key could be built, and BatchUpdateRows relies on that.
        /// </summary>
        private ChangeSetClientModel.KeyItem[] GetUpdateKey(int columnIndex, out NameWithSchema tableName)
        {
            tableName = null;
            if (ColumnInfos == null || Db == null)
            {
                return null;
            }
            var info = ColumnInfos[columnIndex];
            if (info?.TableName == null)
            {
                return null;
            }
            tableName = info.TableName;
            return GetTableKey(tableName, out tableName);
        }

        /// <summary>
        /// The out argument only overwrites the local parameter, so the caller's table name is left
        /// as passed.
        /// </summary>
        private ChangeSetClientModel.KeyItem[] GetDeleteKey(NameWithSchema tableName)
        {
            if (tableName == null)
            {
                return null;
            }
            return GetTableKey(tableName, out tableName);
        }

        /// <summary>
        /// updates are allowed only for table rows with primary key exported
        /// </summary>
        public bool CanBeUpdated(CdlRow row, int columnIndex)
        {
            NameWithSchema tableName;
            var key = GetUpdateKey(columnIndex, out tableName);
            if (key == null)
            {
                return false;
            }
            // The row qualifies only when each key value it holds is non-null.
            return row.GetValuesByCols(key.Select(x => x.Index).ToArray()).All(x => x != null);
        }

        #endregion Init

        #region Updates

        private ChangeSetCompiledUpdateItem FindUpdate(NameWithSchema tableName, CdlRow row)
        {
            // Returns the first compiled update for this table whose condition matches the row, so
            // several edits to one row collect in a single item.
            return Updates.FirstOrDefault(x => x.Item.TargetTable == tableName && x.EvalCondition(row));
        }

        public void UpdateValue(CdlRow row, int columnIndex, object value)
        {
            NameWithSchema tableName;
            // Edits to columns without a usable key are dropped without notice.
            var key = GetUpdateKey(columnIndex, out tableName);
            if (key == null)
            {
                return;
            }
            // Key values are read from the row's current values.
            var keyValues = row.GetValuesByCols(key.Select(x => x.Index).ToArray());

            var found = FindUpdate(tableName, row);
            ChangeSetUpdateItem upd;
            // A row's first edit creates an item conditioned on its key values and adds it to the
            // client change set; later edits reuse that item.
            if (found == null)
            {
                upd = new ChangeSetUpdateItem
                {
                    TargetTable = tableName
                };
                FillConditions(upd.Conditions, key, keyValues);

                ClientModel.ChangeSet.Updates.Add(upd);
            }
            else
            {
                upd = found.Item;
            }
            // The value is stored under the table column name, not the result index. The item is
            // then recompiled so that Updates reflects it.
            upd.UpdateValue(ColumnInfos[columnIndex].TableColumnName, value);
            ClientModel.RecompileItem(upd);
            ClientModel.DispatchChanged();
        }

        /// <summary>
        /// pk and values are parallel arrays of equal length. A null value becomes the expression
        /// "NULL". Any other value becomes the value test expression built by FilterParserTool.
        /// </summary>
        private void FillConditions(List<ChangeSetCondition> conditions, ChangeSetClientModel.KeyItem[] pk,
            object[] values)
        {
            for (int i = 0; i < pk.Length; ++i)
            {
                // For a key column id and a row value of 5, this adds one condition on id whose
                // expression is the value test FilterParserTool builds for 5.
                conditions.Add(new ChangeSetCondition
                {
                    Column = pk[i].Name,
                    Expression = values[i] == null ? "NULL" : FilterParserTool.GetValueTestExpression(values[i], null)
                });
            }
        }

        #endregion Updates

        #region Deletes

        public void DeleteRow(NameWithSchema tableName, CdlRow row)
        {
            // A row already matched by any compiled delete is left alone, so repeated deletes of
            // one row add no further items.
            var found = Deletes.FirstOrDefault(x => x.EvalCondition(row));
            if (found != null)
            {
                return;
            }
            // Without a usable key the delete is ignored.
            var key = GetDeleteKey(tableName);
            if (key == null)
            {
                return;
            }
            var keyValues = row.GetValuesByCols(key.Select(x => x.Index).ToArray());
            var del = new ChangeSetDeleteItem
            {
                TargetTable = tableName
            };
            FillConditions(del.Conditions, key, keyValues);
            ClientModel.ChangeSet.Deletes.Add(del);
            ClientModel.RecompileItem(del);
            ClientModel.DispatchChanged();
        }

        public void BatchDeleteRows(NameWithSchema tableName, bool clearOtherDeletes,
            List<ChangeSetCondition> conditions = null)
        {
            // Both the compiled list and the client list are cleared, so the two stay in step.
            if (clearOtherDeletes)
            {
                Deletes.Clear();
                ClientModel.ChangeSet.Deletes.Clear();
            }
            var del = new ChangeSetDeleteItem
            {
                TargetTable = tableName,
            };
            // With null conditions the item carries none; how it then matches rows is decided by
            // the compiled item.
            if (conditions != null)
            {
                del.Conditions.AddRange(conditions);
            }
            ClientModel.ChangeSet.Deletes.Add(del);
            ClientModel.RecompileItem(del);
            ClientModel.DispatchChanged();
        }

        public void BatchUpdateRows(int columnIndex, object value, List<ChangeSetCondition> conditions = null)
        {
            NameWithSchema tableName;
            // Only the resolved table name is used here. The key is discarded because the caller's
            // conditions select the rows.
            GetUpdateKey(columnIndex, out tableName);
            if (tableName == null)
            {
                return;
            }
            var upd = new ChangeSetUpdateItem
            {
                TargetTable = tableName,
            };
            if (conditions != null)
            {
                upd.Conditions.AddRange(conditions);
            }
            upd.UpdateValue(ColumnInfos[columnIndex].TableColumnName, value);
            ClientModel.ChangeSet.Updates.Add(upd);
            ClientModel.RecompileItem(upd);
            ClientModel.DispatchChanged();
        }

        #endregion Deletes

        #region Apply

        private void WriteValueToRow(CdlRow row, int index, object value)
        {
            // For a blob column, a byte array is replaced by its length, so the row holds a size
            // rather than the data; a 1024-byte array is written as 1024.
            if (row.GetDefaultStorage(index) == TypeStorage.Blob && value != null && value.GetType() == typeof (byte[]))
            {
                row[index] = ((byte[]) value).Length;
            }
            else
            {
                row[index] = value;
            }
        }

        public void ApplyOnRow(NameWithSchema tableName, CdlRow row)
        {
            // Updates run in list order, so a later item writing the same column wins. Unlike
            // deletes, they are not filtered by table.
            foreach (var update in Updates)
            {
                if (update.EvalCondition(row))
                {
                    foreach (var value in update.Values)
                    {
                        WriteValueToRow(row, value.Column, value.Value);
                    }
                }
            }
            // Deletes run after updates, so a row can show edited values and still be marked
            // deleted.
            foreach (var del in Deletes)
            {
                if (del.Item.TargetTable == tableName && del.EvalCondition(row))
                {
                    row.RowState = CdlRowState.Deleted;
                }
            }
        }

        /// <summary>
        /// Same rules as ApplyOnRow applied to every row of the table, with the change items in the
        /// outer loop.
        /// </summary>
        public void ApplyOnTable(NameWithSchema tableName, CdlTable table)
        {
            foreach (var update in Updates)
            {
                foreach (var row in table.Rows)
                {
                    if (update.EvalCondition(row))
                    {
                        foreach (var value in update.Values)
                        {
                            WriteValueToRow(row, value.Column, value.Value);
                        }
                    }
                }
            }
            foreach (var del in Deletes)
            {
                foreach (var row in table.Rows)
                {
                    if (del.Item.TargetTable == tableName && del.EvalCondition(row))
                    {
                        row.RowState = CdlRowState.Deleted;
                    }
                }
            }
        }

        /// <summary>
        /// Expects table.Rows to start with one row per insert for this table, in the order of
        /// ClientModel.ChangeSet.Inserts. The n-th matching insert is written onto row n after that
        /// row's changes are reverted.
        /// </summary>
        public void ApplyAddedRowsOnExistingTable(NameWithSchema tableName, CdlTable table)
        {
            int i = 0;
            foreach (var insert in ClientModel.ChangeSet.Inserts)
            {
                if (insert.TargetTable != tableName)
                {
                    continue;
                }
                var row = table.Rows[i];
                row.RevertChanges();
                foreach (var iv in insert.Values)
                {
                    // Insert values whose column is not found in the result are skipped.
                    int pos = FindColumnIndex(insert.TargetTable, iv.Column);
                    if (pos >= 0)
                    {
                        WriteValueToRow(row, pos, iv.Value);
                    }
                }
                i++;
            }
        }

        /// <summary>
        /// Appends a fresh row for each insert of this table, instead of overwriting existing rows.
        /// </summary>
        public void ApplyAddedRowsOnTable(NameWithSchema tableName, CdlTable table)
        {
            foreach (var insert in ClientModel.ChangeSet.Inserts)
            {
                if (insert.TargetTable != tableName)
                {
                    continue;
                }
                var row = table.NewRow();
                table.Rows.Add(row);
                foreach (var iv in insert.Values)
                {
                    int pos = FindColumnIndex(insert.TargetTable, iv.Column);
                    if (pos >= 0)
                    {
                        WriteValueToRow(row, pos, iv.Value);
                    }
                }
            }
        }


        #endregion Apply

        #region Modifications

        /// <summary>
        /// Returns the empty insert for the caller to fill. Inserts have no compiled form here, so
        /// only the change notification follows.
        /// </summary>
        public ChangeSetInsertItem AddRow(NameWithSchema tableName)
        {
            var res = new ChangeSetInsertItem
            {
                TargetTable = tableName,
            };
            ClientModel.ChangeSet.Inserts.Add(res);
            ClientModel.DispatchChanged();
            return res;
        }

        /// <summary>
        /// Empties only the compiled lists; ClientModel.ChangeSet keeps its items, and a later
        /// Recompile rebuilds the lists from them.
        /// </summary>
        public void Clear()
        {
            Updates.Clear();
            Deletes.Clear();
        }

        #endregion Modifications

        #region Modifications Added Rows

        /// <summary>
        /// addedIndex counts, from zero, only the inserts targeting tableName. With inserts for
        /// tables A, B, A, FindInsert(A, 1) returns the third item; an index past the end gives
        /// null.
        /// </summary>
        private ChangeSetInsertItem FindInsert(NameWithSchema tableName, int addedIndex)
        {
            int index = 0;
            foreach (var item in ClientModel.ChangeSet.Inserts)
            {
                if (item.TargetTable != tableName)
                {
                    continue;
                }
                if (index == addedIndex)
                {
                    return item;
                }
                index++;
            }
            return null;
        }

        /// <summary>
        /// An unknown index is ignored and raises no change.
        /// </summary>
        public void UpdateAddedValue(NameWithSchema tableName, int addedIndex, string column, object value)
        {
            var insert = FindInsert(tableName, addedIndex);
            if (insert != null)
            {
                insert.UpdateValue(column, value);
                ClientModel.DispatchChanged();
            }
        }

        public void DeleteAddedRow(NameWithSchema tableName, int addedIndex)
        {
            var insert = FindInsert(tableName, addedIndex);
            if (insert != null)
            {
                ClientModel.ChangeSet.Inserts.Remove(insert);
                ClientModel.DispatchChanged();
            }
        }

        public int InsertCount(NameWithSchema tableName)
        {
            return ClientModel.ChangeSet.Inserts.Count(x => x.TargetTable == tableName);
        }

        #endregion Modifications

        #region Modification Remove

        /// <summary>
        /// Drops compiled entries for the given source item by reference; the client change set is
        /// not touched here.
        /// </summary>
        public void RemoveItem(ChangeSetUpdateItem item)
        {
            Updates.RemoveAll(x => x.Item == item);
        }

        public void RemoveItem(ChangeSetDeleteItem item)
        {
            Deletes.RemoveAll(x => x.Item == item);
        }


        /// <summary>
        /// Removes through ClientModel every update whose condition matches the row, regardless of
        /// table, and every matching delete for this table. Matches are copied with ToList first so
        /// the loop does not enumerate Updates or Deletes while the removals run.
        /// </summary>
        public void RevertRowChanges(NameWithSchema tableName, CdlRow row)
        {
            foreach (var x in Updates.Where(x => x.EvalCondition(row)).ToList())
            {
                ClientModel.RemoveItem(x.Item);
            }
            foreach (var x in Deletes.Where(x => x.Item.TargetTable == tableName && x.EvalCondition(row)).ToList())
            {
                ClientModel.RemoveItem(x.Item);
            }
            ClientModel.DispatchChanged();
        }

        /// <summary>
        /// Widens each update that matches any of the given rows by replacing its conditions with
        /// the supplied ones, then recompiles it. Deletes are left unchanged, and null conditions
        /// do nothing.
        /// </summary>
        public void ExtendChanges(IEnumerable<CdlRow> extendedRows, List<ChangeSetCondition> conditions)
        {
            if (conditions == null)
            {
                return;
            }
            foreach (var x in Updates.Where(x => extendedRows.Any(x.EvalCondition)).ToList())
            {
                var item = x.Item;
                item.Conditions.Clear();
                item.Conditions.AddRange(conditions);
                ClientModel.RecompileItem(item);
            }

            ClientModel.DispatchChanged();
        }

        #endregion Modification Remove

        /// <summary>
        /// Builds a single condition that lists the key values of all given rows. Only a table with
        /// exactly one key column is supported; otherwise it returns null.
        /// </summary>
        public List<ChangeSetCondition> GetPkConditions(NameWithSchema tableName, List<CdlRow> rows)
        {
            var pk = GetTableKey(tableName, out tableName);
            if (pk == null)
            {
                return null;
            }
            if (pk.Length != 1)
            {
                return null;
            }

            // Values come from each row's original state, so an edit to the key itself does not
            // change the condition. The per-row value tests are joined with commas, so two rows
            // give two expressions separated by a comma.
            var text = rows.Select(x => FilterParserTool.GetValueTestExpression(x.Original.GetValue(pk[0].Index), null)).CreateDelimitedText(",");

            ChangeSetCondition pkCond = new ChangeSetCondition
            {
                Column = pk[0].Name,
                Expression = text
            };
            return new List<ChangeSetCondition> { pkCond };
        }

    }
}
