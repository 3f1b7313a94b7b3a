/*
 * Document view model for related data synchronization: a RelatedDataSyncStep holds the settings,
 * and the model serializes them to XML for .rds files, to SQL with the XML embedded for .sql
 * files, or to a stored procedure. SaveMode selects which form Save, GetEditorText, HeaderText and
 * GetContentKey use. Commands run the synchronization as a job, open generated SQL or a DbShell
 * script in a new window, or save in one of the three forms.
 */
using System;
using System.IO;
using System.Windows.Input;
using TeldaVan.Core.Jobs;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.Project;
using TeldaVan.Core.ContentModels;
using DbShell.Common;
using DbShell.Core.Utility;
using System.Xml;
using Microsoft.Win32;
using DbShell.Driver.Common.Utility;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace TeldaVan.Core.RelatedDataSync
{
    public class RelatedDataSyncViewModel : TextFileViewModel
    {
        public RelatedDataSyncStep Step { get; set; }

        /// <summary>
        /// The save-to-procedure and save-to-SQL commands can run only while Step.PureSqlEnabled;
        /// the other commands are always enabled.
        /// </summary>
        public RelatedDataSyncViewModel()
        {
            Step = new RelatedDataSyncStep(null) { DocumentModel = this, IsFlatSynchronization=false };
            Step.ChooseSource<DatabaseDataTransferTablespace>();
            SaveToStoredProcedureCommand = new RelayCommand(x => SaveToStoredProcedure(), x => Step.PureSqlEnabled);
            SaveToSqlFileCommand = new RelayCommand(x => SaveToSqlFile(), x => Step.PureSqlEnabled);
            SaveToRdsFileCommand = new RelayCommand(x => SaveToRdsFile());
            RunSyncCommand = new RelayCommand(x => RunSync());
            GenerateSqlCommand = new RelayCommand(x => GenerateSql());
            GenerateDbShellCommand = new RelayCommand(x => GenerateDbShell());
        }

        /// <summary>
        /// Does nothing when the step produces no declaration; otherwise opens the serialized XAML
        /// in a new DbShell window.
        /// </summary>
        private void GenerateDbShell()
        {
            var declaration = Step.GenerateDbShell(null, false);
            if (declaration == null) return;

            var xml = XamlSerializer.Serialize(declaration);
            MainWindowModel.Instance.NewDbShellWindow(xml);
        }
        
        /// <summary>
        /// Generates the job with template names and procedure creation switched off, then restores
        /// both flags in finally, even when generation or starting the process throws; tableFilter
        /// is passed on to GenerateDbShell.
        /// </summary>
        public void RunSync(RdsMappingTable tableFilter = null)
        {
            var useTemplatesInsteadOfDatabaseNames = Step.UseTemplatesInsteadOfDatabaseNames;
            var createProcedure = Step.CreateProcedure;

            try
            {
                Step.UseTemplatesInsteadOfDatabaseNames = false;
                Step.CreateProcedure = false;
                var job = Step.GenerateDbShell(null, true, tableFilter);
                MainWindowModel.Instance.RunProcess(job, HeaderText);
            }
            finally
            {
                Step.UseTemplatesInsteadOfDatabaseNames = useTemplatesInsteadOfDatabaseNames;
                Step.CreateProcedure = createProcedure;
            }
        }

        public void GenerateSql(RdsMappingTable tableFilter = null, bool allowCreateProcedure = true)
        {
            MainWindowModel.Instance.NewSqlWindow(Step.GenerateSql(false, false, null, true, tableFilter, allowCreateProcedure));
        }

        /// <summary>
        /// Only a confirmed dialog changes FileName and SaveMode; Save then writes through the base
        /// class, since the mode is not StoredProcedure.
        /// </summary>
        private void SaveToRdsFile()
        {
            var dialog = new SaveFileDialog();
            dialog.Filter = "RDS files (*.rds)|*.rds";
            if (dialog.ShowDialog() == true)
            {
                FileName = dialog.FileName;
                SaveMode = RdsSaveMode.RdsFile;
                Save();
            }
        }

        /// <summary>
        /// Inside the project folder the file becomes a new SqlScriptProjectItem that is also this
        /// document's project item; outside it the base Save writes the file. SaveMode is set first
        /// so that GetEditorText produces SQL.
        /// </summary>
        private void SaveToSqlFile()
        {
            var dialog = new SaveFileDialog();
            dialog.Filter = "SQL files (*.sql)|*.sql";
            if (dialog.ShowDialog() == true)
            {
                
                SaveMode = RdsSaveMode.SqlFile;
                FileName = dialog.FileName;
                if (DatabaseProject.Instance.PathIsInProjectFolder(dialog.FileName))
                {
                    var sqlViewModel = new SqlScriptProjectItem(DatabaseProject.Instance);
                    sqlViewModel.Name = Path.GetFileName(dialog.FileName);
                    DoSaveToProjectItem(sqlViewModel);
                    DatabaseProject.Instance.AddProjectItem(sqlViewModel);
                    ProjectItem = sqlViewModel;
                    ReloadProjectItemsViewModel();
                    AfterSave();
                }
                else
                {
                    Save();
                }
                NotifyChanged("HeaderText");
            }
        }

        /// <summary>
        /// Asks for a procedure name when none is set and stops if none is given. The SQL embeds
        /// the XML with current values, and template names are replaced by their current values
        /// before the user confirms it; after creation the document is unmodified and the database
        /// reanalysed. SaveMode becomes StoredProcedure and the header refreshes whether or not the
        /// user confirmed.
        /// </summary>
        async private void SaveToStoredProcedure()
        {
            if (String.IsNullOrEmpty(Step.ProcedureName))
            {
                Step.ProcedureName = Utility.Injecting.Dialog.InputBox("Please choose procedure name. You can change it on Settigs tab.");
            }

            if (String.IsNullOrEmpty(Step.ProcedureName)) return;

            var connection = GetDatabaseConnection();
            string sql = Step.GenerateSql(true, true, GetSerializedXml(RdsReplacementMode.CurrentValue));
            if (Step.UseTemplatesInsteadOfDatabaseNames && !String.IsNullOrEmpty(Step.SourceDatabaseTemplateName))
            {
                sql = sql.Replace(Step.SourceDatabaseTemplateName, Step.GetSourceReplacementValue());
            }
            if (Step.UseTemplatesInsteadOfDatabaseNames && !String.IsNullOrEmpty(Step.TargetDatabaseTemplateName))
            {
                sql = sql.Replace(Step.TargetDatabaseTemplateName, Step.GetTargetReplacementValue());
            }
            if (Utility.Injecting.Dialog.ConfirmSql(sql, connection))
            {
                try
                {
                    // ClearWaitMessage runs in finally, so a failing script does not leave the
                    // wait message showing.
                    SetWaitMessage("Creating procedure");
                    await connection.InvokeScript(sql);
                    Unmodify();
                    await connection.RequestAnalysis();
                }
                finally
                {
                    ClearWaitMessage();
                }
            }
            SaveMode = RdsSaveMode.StoredProcedure;
            NotifyChanged("HeaderText");
        }

        /// <summary>
        /// Step settings plus, with templates in use, CurrentSourceValue and CurrentTargetValue
        /// elements holding resolved values for CurrentValue or template names for TemplateName;
        /// None adds neither, and an element is added only for a non-empty template name.
        /// </summary>
        private string GetSerializedXml(RdsReplacementMode replMode)
        {
            var doc = XmlTool.CreateDocument("RelatedDataSync");
            Step.SaveToXml(doc.DocumentElement);

            if (Step.UseTemplatesInsteadOfDatabaseNames)
            {
                switch (replMode)
                {
                    case RdsReplacementMode.CurrentValue:
                        if (!String.IsNullOrEmpty(Step.SourceDatabaseTemplateName))
                        {
                            XmlTool.AddChild(doc.DocumentElement, "CurrentSourceValue").InnerText = Step.GetSourceReplacementValue();
                        }
                        if (!String.IsNullOrEmpty(Step.TargetDatabaseTemplateName))
                        {
                            XmlTool.AddChild(doc.DocumentElement, "CurrentTargetValue").InnerText = Step.GetTargetReplacementValue();
                        }
                        break;
                    case RdsReplacementMode.TemplateName:
                        if (!String.IsNullOrEmpty(Step.SourceDatabaseTemplateName))
                        {
                            XmlTool.AddChild(doc.DocumentElement, "CurrentSourceValue").InnerText = Step.SourceDatabaseTemplateName;
                        }
                        if (!String.IsNullOrEmpty(Step.TargetDatabaseTemplateName))
                        {
                            XmlTool.AddChild(doc.DocumentElement, "CurrentTargetValue").InnerText = Step.TargetDatabaseTemplateName;
                        }
                        break;
                }
            }
            
            var writer = new StringWriter();
            doc.Save(writer);
            return writer.ToString();
        }
                
        /// <summary>
        /// SQL file mode yields generated SQL carrying the XML with template names; every other
        /// mode yields the bare XML.
        /// </summary>
        public override string GetEditorText()
        {
            if (SaveMode == RdsSaveMode.SqlFile)
            {
                return Step.GenerateSql(false, false, GetSerializedXml(RdsReplacementMode.TemplateName));
            }
            else if (SaveMode == RdsSaveMode.StoredProcedure)
            {
                return GetSerializedXml(RdsReplacementMode.None);
            }
            else
            {
                return GetSerializedXml(RdsReplacementMode.None);
            }
        }

        public override void ReloadProjectItemsViewModel()
        {
            MainWindowModel.Instance.ReloadProjectItemLists<RelatedDataSyncProjectItem>();
            MainWindowModel.Instance.ReloadProjectItemLists<SqlScriptProjectItem>();
        }

        /// <summary>
        /// A .sql file name, compared case-insensitively through ToLower, means the XML is first
        /// extracted from the SQL text and the mode becomes SqlFile. Unmodify afterwards keeps
        /// loading from marking the document changed.
        /// </summary>
        public override void SetEditorText(string value)
        {
            if (FileName != null && FileName.ToLower().EndsWith(".sql"))
            {
                value = SqlEditorInfoTool.ExtractEditorInfo(value);
                SaveMode = RdsSaveMode.SqlFile;
            }
            var doc = new XmlDocument();
            doc.LoadXml(value);
            Step.LoadFromXml(doc.DocumentElement);
            Unmodify();
        }

        public override string Extension
        {
            get { return "rds"; }
        }

        public override string GeneratedPrefix
        {
            get { return "DataSync"; }
        }

        protected override ContentBasedProjectItem CreateProjectItem()
        {
            return new RelatedDataSyncProjectItem(DatabaseProject.Instance);
        }

        protected override string DialogFilter
        {
            get { return "Data synchronization (*.rds)|*.rds"; }
        }

        public override string Image
        {
            get { return "/Images/datasync_small.png"; }
        }

        public RdsSaveMode SaveMode;

        /// <summary>
        /// The procedure name in StoredProcedure mode, the base header otherwise.
        /// </summary>
        public override string HeaderText
        {
            get
            {
                if (SaveMode == RdsSaveMode.StoredProcedure)
                {
                    return Step.ProcedureName;
                }
                else
                {
                    return base.HeaderText;
                }
            }
        }

        /// <summary>
        /// In StoredProcedure mode this starts SaveToStoredProcedure, an async void method, so Save
        /// returns before the procedure is created.
        /// </summary>
        public override void Save()
        {            
            if (SaveMode == RdsSaveMode.StoredProcedure) SaveToStoredProcedure();
            else base.Save();
        }

        /// <summary>
        /// Saving to a procedure is always enabled; other modes follow the base rule.
        /// </summary>
        public override bool SaveEnabled()
        {
            if (SaveMode == RdsSaveMode.StoredProcedure) return true;
            else return base.SaveEnabled();
        }

        /// <summary>
        /// Identifies the document by mode plus file or procedure name; null when the current mode
        /// has no name yet.
        /// </summary>
        public override string GetContentKey(bool includeConnection)
        {
            if (SaveMode == RdsSaveMode.RdsFile && !String.IsNullOrEmpty(FileName))
            {
                return CreateContentKey(includeConnection, "rds", "rds_file", FileName);
            }
            else if (SaveMode == RdsSaveMode.StoredProcedure && !String.IsNullOrEmpty(Step.ProcedureName))
            {
                return CreateContentKey(includeConnection, "rds", "proc", Step.ProcedureName);
            }
            else if (SaveMode == RdsSaveMode.SqlFile && !String.IsNullOrEmpty(FileName))
            {
                return CreateContentKey(includeConnection, "rds", "sql_file", FileName);
            }
            else
            {
                return null;
            }
        }

        public ICommand SaveToStoredProcedureCommand { get; private set; }
        public ICommand SaveToSqlFileCommand { get; private set; }
        public ICommand SaveToRdsFileCommand { get; private set; }
        public ICommand RunSyncCommand { get; private set; }
        public ICommand GenerateSqlCommand { get; private set; }
        public ICommand GenerateDbShellCommand { get; private set; }
    }
}
