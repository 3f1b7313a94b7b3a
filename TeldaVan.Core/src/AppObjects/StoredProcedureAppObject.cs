/*
 * App object for a stored procedure: it generates its SQL templates, renames it and supplies its
 * menu actions. The constructor extracts an embedded editor block from the procedure's CREATE SQL.
 * The text is kept only when it ends with the RelatedDataSync closing tag and the
 * related_data_sync feature is licensed. When kept, the procedure shows the data sync icon, gains
 * the "Edit data sync..." item and uses that item as its default action instead of Execute.
 */
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.RelatedDataSync;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.AppObjects
{
    public class StoredProcedureAppObject : ProgrammableAppObject
    {
        /// <summary>
        /// Null unless the constructor accepted the block. Null also selects the plain procedure
        /// icon and hides the sync menu item.
        /// </summary>
        private string _rdsText;

        public StoredProcedureAppObject(StoredProcedureInfo storedProcedure)
            : base(storedProcedure)
        {
            var rdsText = SqlEditorInfoTool.ExtractEditorInfo(storedProcedure.CreateSql);
            // TrimEnd lets trailing whitespace follow the closing tag and still match.
            if (rdsText != null &&
                rdsText.TrimEnd().EndsWith("</RelatedDataSync>") &&
                Project.Licensing.HasFeature("related_data_sync"))
            {
                _rdsText = rdsText;
            }    
        }
        public StoredProcedureInfo StoredProcedure => (StoredProcedureInfo) Programmable;

        public override void GeneratePredefinedSqlTemplate(string template, ISqlDumper dmp)
        {
            switch (template)
            {
                case "CREATE":
                    dmp.CreateStoredProcedure(StoredProcedure);
                    dmp.EndCommand();
                    break;
                case "DROP":
                    dmp.DropStoredProcedure(StoredProcedure, true);
                    dmp.EndCommand();
                    break;
                case "ALTER":
                    dmp.AlterStoredProcedure(StoredProcedure);
                    dmp.EndCommand();
                    break;
                case "RENAME":
                    dmp.RenameStoredProcedure(StoredProcedure, Programmable.Name);
                    dmp.EndCommand();
                    break;
                case "CHANGE SCHEMA":
                    dmp.ChangeStoredProcedureSchema(StoredProcedure, Programmable.Schema);
                    dmp.EndCommand();
                    break;
                case "EXECUTE":
                    // EXECUTE ends its own command inside GenerateExecuteTemplate. Template names
                    // not listed here write nothing.
                    GenerateExecuteTemplate(dmp);
                    break;
            }
        }

        private void GenerateExecuteTemplate(ISqlDumper dmp)
        {
            dmp.Put("^execute %f", StoredProcedure.FullName);
            // The "&>"/"&<" pair and the parameter lines are written only when parameters exist,
            // so a procedure without any produces just the execute line.
            if (Programmable.Parameters.Count > 0)
            {
                dmp.Put("&>");
                GenerateParametersTemplate(dmp);
                dmp.Put("&<");
            }
            dmp.EndCommand();            
        }

        protected void GenerateParametersTemplate(ISqlDumper dmp)
        {
            // "first" is false only before the first parameter, so a comma goes before every later
            // one. For @a int and @b varchar this writes "@a = 0 -- int", then ",@b = '' --
            // varchar", each after a "&n" marker.
            bool first = false;
            foreach (var par in Programmable.Parameters)
            {
                dmp.Put("&n");
                if (first) dmp.Put(",");
                dmp.Put("%s", par.Name);                
                dmp.Put(" = %s -- %s", GetParameterDefaultValue(par), par.DataType);
                first = true;
            }
        }
        [PopupMenu("Alter procedure...", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/editsmall.png", GroupName = "1", Weight = MenuWeights.Edit1)]
        public void ChangeDefinition()
        {
            OpenGeneratedSqlTemplate("ALTER");
        }

        [PopupMenuVisible("Edit data sync...")]
        public bool EditSyncDefinitionVisible()
        {
            // The license is checked again here, when the menu is shown, besides the check in the
            // constructor.
            return Project.Licensing.HasFeature("related_data_sync") && _rdsText != null;
        }

        [PopupMenu("Edit data sync...", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/datasync_small.png", GroupName = "1", Weight = MenuWeights.Edit1)]
        public void EditSyncDefinition()
        {
            // Opens the sync window on the stored text with a view model that saves in
            // stored-procedure mode.
            MainWindowModel.Instance.NewRelatedDataSyncWindow(_rdsText, new RelatedDataSyncViewModel()
            {
                SaveMode = RdsSaveMode.StoredProcedure
            }, true);
        }

        public override void DefaultAction()
        {
            // Procedures carrying a sync definition open the sync editor; all others open the
            // EXECUTE template.
            if (EditSyncDefinitionVisible())
            {
                EditSyncDefinition();
            }
            else
            {
                OpenExecute();
            }
        }

        public override string Image => _rdsText == null ? "/Images/proceduresmall.png" : "/Images/datasync_small.png";
        public override string GetCoveringObjectKey()
        {
            // The key is made of the "storedProcedure" tag plus the name and schema pairs.
            return PropertySerializer.Serialize("storedProcedure", "name", Name, "schema", Schema);
        }

        public override string ObjectType => "Stored procedure";

        public override string GetRenameSource()
        {
            return StoredProcedure.Name;
        }

        public override void DoRename(string newName)
        {
            // The shared RenameDatabaseObject helper runs the rename command that this callback
            // writes.
            RenameDatabaseObject(cmd =>
            {
                cmd.RenameStoredProcedure(StoredProcedure, newName);
            });
        }
    }

    
}
