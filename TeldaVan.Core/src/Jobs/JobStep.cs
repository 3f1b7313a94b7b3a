/*
 * Base for job steps, each of which generates a DbShell runnable from its settings. Steps are
 * created by type name through CreateStep, either directly or from the "Type" attribute that
 * SaveToXml writes. Step types behind licensed features throw when the feature is missing. Changes
 * to Name and IsChecked mark the owning job modified. RunStep runs one step alone: without a job
 * it generates and runs the step directly, otherwise it goes through the job's safe generation and
 * execution.
 */
using TeldaVan.Core.Utility;
using System;
using DbShell.Common;
using System.Windows.Input;
using System.Xml;
using DbShell.Driver.Common.Utility;
using System.Windows;
using DbShell.Driver.Common.CommonDataLayer;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Jobs
{
    /// <summary>
    /// Implemented by objects that produce one runnable from their content and report problems into
    /// the error list.
    /// </summary>
    public interface IJobContainer
    {
        IRunnable GenerateDbShell(JobErrorList errors);
    }

    public abstract class JobStep : ViewModelBase
    {        
        public readonly JobViewModel Job;
        private string _name;

        public abstract IRunnable GenerateDbShell(JobErrorList errors, bool generateUsageStats);
        public abstract string TypeName { get; }

        public abstract string GetDefaultName();
        
        public ICommand RunStepCommand { get; private set; }

        protected JobStep(JobViewModel job)
        {
            this.Job = job;
            // Enabled only when the step is valid and, if it belongs to a job, the job allows
            // execution; a step with no job depends on GetStepIsCorrect alone.
            RunStepCommand = new RelayCommand(p => RunStep(), p => GetStepIsCorrect() && (Job?.ExecuteJobEnabled() ?? true));
        }

        public virtual void SaveToXml(XmlElement xml)
        {
            // Writes the type name that CreateFromXml reads back, so it must match a case in
            // CreateStep.
            xml.SetAttribute("Type", this.TypeName);
        }

        public virtual bool GetStepIsCorrect()
        {
            return true;
        }

        /// <summary>
        /// Lets callers hide licensed step types; any unknown name counts as available.
        /// </summary>
        public static bool StepAvailable(string stepName)
        {
            switch (stepName)
            {
                case "DataDuplicator":
                    return TeldaVan.Core.Project.Licensing.HasFeature("data_duplicator");
                case "RelatedDataSync":
                    return TeldaVan.Core.Project.Licensing.HasFeature("related_data_sync");
                default:
                    return true;
            }
        }


        public static JobStep CreateStep(string stepName, JobViewModel job)
        {
            switch (stepName)
            {
                case "SqlScript": return new SqlScriptStep(job);
                case "DataTransfer": return new DataTransferStep(job);
                case "DbShell": return new DbShellStep(job);
                case "DataDuplicator":                    
                    if (!Project.Licensing.HasFeature("data_duplicator"))
                        throw new Exception("DBSH-00000 DataDuplicator is supported only in PRO version");
                    return new DataDuplicatorStep(job);
                case "ImportSqlDump": return new ImportSqlDumpStep(job);
                case "RelatedDataSync":
                    if (!Project.Licensing.HasFeature("related_data_sync"))
                        throw new Exception("DBSH-00000 RelatedDataSync is supported only in PRO version");
                    return new TeldaVan.Core.RelatedDataSync.RelatedDataSyncStep(job);
            }
            // An unknown name, including an empty Type attribute, gives null instead of an
            // exception.
            return null;
        }

        public static JobStep CreateFromXml(XmlElement xml, JobViewModel job)
        {
            return CreateStep(xml.GetAttribute("Type"), job);
        }

        public virtual void LoadFromXml(XmlElement xm)
        {
        }

        public virtual String StepImage
        {
            get { 
                return null;
            }
        }

       public override string ToString()
       {
            // Falls back to the type's default name while Name is null.
            return Name ?? GetDefaultName();
       }

       [XmlElem]
       public string Name
       {
           get { return _name; }
           set {
               _name = value;
               Modify();
               NotifyChanged("Name");
               // DisplayName is derived from Name, so it is raised here too.
               NotifyChanged("DisplayName");
            }
       }

        private bool _isChecked = true;
        [XmlElem]
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                Modify();
                NotifyChanged("IsChecked");
            }
        }

        public string DisplayName
        {
            get { return ToString(); }
        }
        
        virtual public void Modify()
        {
            // A step without a job has no owner to mark modified.
            if (Job != null)
                Job.Modify();
        }

        protected virtual void RunStep()
        {            
            if (Job == null) {
                // Without a job, the step generates with usage stats and passes the result
                // straight to the main window, which runs it under the step's display name.
                JobErrorList errors = new JobErrorList();
                IRunnable RunnableResult = GenerateDbShell(errors, true);
                MainWindowModel.Instance.RunProcess(RunnableResult, DisplayName);
                return;
            }
            IRunnable runnable = Job.GenerateDbShellSafe((errors, us) => GenerateDbShell(errors, us), true);
            // The job's safe generation gives null when it produced no runnable, and then nothing
            // runs.
            if (runnable == null)
                return;
            Job.ExecuteJob(runnable);           
        }
    }
}
