/*
 * View model for how a mapped table's rows are kept in sync: a lifetime mode, insert/update/delete
 * flags, a relive mode, and column names used by the mark-delete and history modes. Each setter
 * raises its own change notification. When OwnerTable is set, each setter also raises
 * "LifetimeInfoText" on that table so its summary refreshes. CreateDbShellLifetime turns these
 * settings into a DbShell lifetime handler. GetInfoText turns them into a short summary. In
 * Default mode, both hand off to a default model if one is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using DbShell.RelatedDataSync;

namespace TeldaVan.Core.RelatedDataSync
{
    public class RdsLifetimeModel : ViewModelBase
    {
        RdsLifetimeMode _lifetimeMode;
        /// <summary>
        /// Defaults are insert and update on, delete off, and relive mode MarkRelive.
        /// </summary>
        bool _isUpdate = true;
        bool _isInsert = true;
        bool _isDelete = false;
        ReliveModeEnum _reliveMode = ReliveModeEnum.MarkRelive;
        String _deletedDateColumn;
        String _isDeletedColumn;
        String _validFromColumn;
        String _validToColumn;

        /// <summary>
        /// Public and possibly null. It is read only to forward the info-text notification.
        /// </summary>
        public RdsMappingTable OwnerTable;

        [XmlElem]
        public RdsLifetimeMode LifetimeMode
        {
            get { return _lifetimeMode; }
            set { _lifetimeMode = value; NotifyChanged("LifetimeMode"); NotifyChangedInfoText(); }
        }

        [XmlElem]
        public bool IsUpdate
        {
            get { return _isUpdate; }
            set { _isUpdate = value; NotifyChanged("IsUpdate"); NotifyChangedInfoText(); }
        }

        [XmlElem]
        public bool IsInsert
        {
            get { return _isInsert; }
            set { _isInsert = value; NotifyChanged("IsInsert"); NotifyChangedInfoText(); }
        }

        [XmlElem]
        public bool IsDelete
        {
            get { return _isDelete; }
            set { _isDelete = value; NotifyChanged("IsDelete"); NotifyChangedInfoText(); }
        }

        [XmlElem]
        public ReliveModeEnum ReliveMode
        {
            get { return _reliveMode; }
            set { _reliveMode = value; NotifyChanged("ReliveMode"); NotifyChangedInfoText(); }
        }

        [XmlElem]
        public String DeletedDateColumn
        {
            get { return _deletedDateColumn; }
            set { _deletedDateColumn = value; NotifyChanged("DeletedDateColumn"); NotifyChangedInfoText(); }
        }

        [XmlElem]
        public String IsDeletedColumn
        {
            get { return _isDeletedColumn; }
            set { _isDeletedColumn = value; NotifyChanged("IsDeletedColumn"); NotifyChangedInfoText(); }
        }

        [XmlElem]
        public String ValidFromColumn
        {
            get { return _validFromColumn; }
            set { _validFromColumn = value; NotifyChanged("ValidFromColumn"); NotifyChangedInfoText(); }
        }

        [XmlElem]
        public String ValidToColumn
        {
            get { return _validToColumn; }
            set { _validToColumn = value; NotifyChanged("ValidToColumn"); NotifyChangedInfoText(); }
        }


        void NotifyChangedInfoText()
        {
            // The null check lets the model be built and changed before it is attached to a table.
            if (OwnerTable!=null)
            OwnerTable.NotifyChanged("LifetimeInfoText");
        }

        /// <summary>
        /// In Default mode this delegates to defaltModel, which is called without its own default.
        /// So if defaltModel is also in Default mode, the result is a plain LifetimeHandlerBase.
        /// </summary>
        public LifetimeHandlerBase CreateDbShellLifetime(RdsLifetimeModel defaltModel = null)
        {
            switch (LifetimeMode)
            {
                case RdsLifetimeMode.Default:
                    if (defaltModel != null) return defaltModel.CreateDbShellLifetime();
                    break;

                case RdsLifetimeMode.Simple:
                    return new SimpleLifetimeHandler()
                    {
                        Delete = IsDelete,
                        Insert = IsInsert,
                        Update = IsUpdate,
                    };

                case RdsLifetimeMode.MarkDelete:
                    // Here IsDelete feeds MarkDelete, not a physical delete. Column names that are
                    // blank or whitespace-only are passed as null.
                    return new MarkDeleteLifetimeHandler()
                    {
                        Insert = IsInsert,
                        MarkDelete = IsDelete,
                        Update = IsUpdate,
                        ReliveMode = ReliveMode,
                        DeletedDateColumn = String.IsNullOrWhiteSpace(DeletedDateColumn) ? null : DeletedDateColumn,
                        IsDeletedColumn = String.IsNullOrWhiteSpace(IsDeletedColumn) ? null : IsDeletedColumn,
                    };

                case RdsLifetimeMode.KeepHistory:
                    // This mode uses only the two validity columns; the insert/update/delete flags
                    // and the relive mode are ignored.
                    return new KeepHistoryLifetimeHandler()
                    {
                        ValidFromColumn = String.IsNullOrWhiteSpace(ValidFromColumn) ? null : ValidFromColumn,
                        ValidToColumn = String.IsNullOrWhiteSpace(ValidToColumn) ? null : ValidToColumn,
                    };
            }

            // Reached in Default mode with no default model, and for any mode value the switch
            // does not list.
            return new LifetimeHandlerBase();
        }

        /// <summary>
        /// Builds the summary from the same fields the handler uses. For example, Simple mode with
        /// IsInsert and IsUpdate set collects "INSERT" then "UPDATE", joined with ",".
        /// </summary>
        public String GetInfoText(RdsLifetimeModel defaltModel = null)
        {
            List<String> actions = new List<string>();

            switch (LifetimeMode)
            {
                case RdsLifetimeMode.Default:
                    if (defaltModel != null) return defaltModel.GetInfoText();
                    return "(default)";

                case RdsLifetimeMode.Simple:
                    if (IsInsert) actions.Add("INSERT");
                    if (IsUpdate) actions.Add("UPDATE");
                    if (IsDelete) actions.Add("DELETE");
                    // Only Simple mode has this fallback; MarkDelete with nothing set still goes
                    // to CreateDelimitedText with an empty list.
                    if (!actions.Any()) return "(No sync)";
                    return actions.CreateDelimitedText(",");

                case RdsLifetimeMode.MarkDelete:
                    if (IsInsert) actions.Add("INSERT");
                    if (IsUpdate) actions.Add("UPDATE");
                    if (IsDelete) actions.Add("DELETE");
                    if (!String.IsNullOrWhiteSpace(DeletedDateColumn)) actions.Add(DeletedDateColumn);
                    if (!String.IsNullOrWhiteSpace(IsDeletedColumn)) actions.Add(IsDeletedColumn);
                    return actions.CreateDelimitedText(",");

                case RdsLifetimeMode.KeepHistory:
                    // The raw values are shown here, so blank columns appear as empty text after
                    // the labels.
                    return String.Format("ValidFrom: {0}, ValidTo: {1}", ValidFromColumn, ValidToColumn);
            }
            return "";
        }
    }
}
