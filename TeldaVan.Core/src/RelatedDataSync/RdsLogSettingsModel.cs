/*
 * View model for where a sync step writes its log: a log table name plus one column name for each
 * logged item. The step's RelatedStructure supplies the table and column name lists for pickers.
 * Changing LogTableName also signals LogColumnNames so the column list reloads.
 * CreateDbShellLogHandler turns the settings into a TableLogHandler, or null when no usable log
 * table is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using DbShell.RelatedDataSync;

namespace TeldaVan.Core.RelatedDataSync
{
    public class RdsLogSettingsModel : ViewModelBase
    {
        String _logTableName;
        String _logMessageColumn;
        String _logImportDateColumn;
        String _logMessageDateColumn;
        String _logOperationColumn;
        String _logProcedureColumn;
        String _logDurationColumn;
        String _logTargetEntityColumn;
        String _logRowsColumn;

        /// <summary>
        /// Set once in the constructor. Both name lists read its RelatedStructure on every access,
        /// so they reflect the structure current at that time.
        /// </summary>
        RelatedDataSyncStep _dataSync;

        public RdsLogSettingsModel(RelatedDataSyncStep dataSync)
        {
            _dataSync = dataSync;
        }


        [XmlElem]
        public String LogTableName
        {
            get { return _logTableName; }
            set
            {
                _logTableName = value;
                NotifyChanged("LogTableName");
                // LogColumnNames is derived from LogTableName, so this notification makes bound
                // column lists ask for it again.
                NotifyChanged("LogColumnNames");
            }
        }
        [XmlElem]
        public String LogMessageColumn
        {
            get { return _logMessageColumn; }
            set { _logMessageColumn = value; NotifyChanged("LogMessageColumn"); }
        }
        [XmlElem]
        public String LogImportDateColumn
        {
            get { return _logImportDateColumn; }
            set { _logImportDateColumn = value; NotifyChanged("LogImportDateColumn"); }
        }
        [XmlElem]
        public String LogMessageDateColumn
        {
            get { return _logMessageDateColumn; }
            set { _logMessageDateColumn = value; NotifyChanged("LogMessageDateColumn"); }
        }
        [XmlElem]
        public String LogOperationColumn
        {
            get { return _logOperationColumn; }
            set { _logOperationColumn = value; NotifyChanged("LogOperationColumn"); }
        }
        [XmlElem]
        public String LogProcedureColumn
        {
            get { return _logProcedureColumn; }
            set { _logProcedureColumn = value; NotifyChanged("LogProcedureColumn"); }
        }
        [XmlElem]
        public String LogDurationColumn
        {
            get { return _logDurationColumn; }
            set { _logDurationColumn = value; NotifyChanged("LogDurationColumn"); }
        }
        [XmlElem]
        public String LogTargetEntityColumn
        {
            get { return _logTargetEntityColumn; }
            set { _logTargetEntityColumn = value; NotifyChanged("LogTargetEntityColumn"); }
        }
        [XmlElem]
        public String LogRowsColumn
        {
            get { return _logRowsColumn; }
            set { _logRowsColumn = value; NotifyChanged("LogRowsColumn"); }
        }

        public List<String> TableNames
        {
            get
            {
                // Names are formatted through ToStructuredIdentifier().ToString(), the same form
                // LogColumnNames compares against. This lets a name picked from this list find its
                // table.
                return _dataSync.RelatedStructure.Tables.Select(x => x.FullName.ToStructuredIdentifier().ToString()).ToList();
            }
        }

        public List<String> LogColumnNames
        {
            get
            {

                // This is an exact string match. A table name written in another form or case
                // finds no table and yields the empty list.
                TableInfo table = _dataSync.RelatedStructure.Tables.FirstOrDefault(x => x.FullName.ToStructuredIdentifier().ToString() == LogTableName);
                if (table != null)
                    return table.Columns.Select(x => x.Name).ToList();
                // Returns an empty list, never null, so bindings always get a list.
                return new List<string>();

            }
        }

        /// <summary>
        /// Returns null when LogTableName is null, empty, or parses to nothing. Column names are
        /// copied as they are, including null or empty ones.
        /// </summary>
        public LogHandlerBase CreateDbShellLogHandler()
        {
            if (String.IsNullOrEmpty(LogTableName)) return null;
            // The null-conditional operator turns a null parse result into a null toTable, which
            // the next line turns into a null return.
            var toTable = DbShell.Driver.Common.Structure.StructuredIdentifier.Parse(LogTableName)?.ToNameWithSchema();
            if (toTable == null) return null;

            return new TableLogHandler()
            {
                TableName = toTable.Name,
                TableSchema = toTable.Schema,
                DurationColumn = LogDurationColumn,
                ImportDateColumn = LogImportDateColumn,
                MessageColumn = LogMessageColumn,
                MessageDateColumn = LogMessageDateColumn,
                OperationColumn = LogOperationColumn,
                ProcedureColumn = LogProcedureColumn,
                RowsColumn = LogRowsColumn,
                TargetEntityColumn = LogTargetEntityColumn,
            };
        }

    }
}
